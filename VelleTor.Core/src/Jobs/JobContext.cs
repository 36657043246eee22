using System.Globalization;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;
using VelleTor.Core.Localization;
using VelleTor.Core.Notifications;
using VelleTor.Core.Results;
using VelleTor.Core.Security;

namespace VelleTor.Core.Jobs;

/// <summary>
/// One run of one job: what it was started with, its run log, and the results its units of work
/// recorded through <see cref="RunWorkAsync"/>.
/// </summary>
public sealed partial class JobContext
{
    private readonly JobRuntime _runtime;
    private readonly List<JobResult> _results = [];
    private readonly Lock _gate = new();

    /// <param name="slot">The scheduled instant, or the request time of a manual run.</param>
    /// <param name="missedSlot">For a catch-up run, the instant that was missed; shown on the start line.</param>
    /// <param name="requestedBy">Who asked for a manual run, when known.</param>
    public JobContext(
        JobRuntime runtime,
        string module,
        string job,
        DateTimeOffset slot,
        IReadOnlyDictionary<string, string>? parameters,
        RunTrigger trigger,
        DateTimeOffset? missedSlot = null,
        string? requestedBy = null)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        _runtime = runtime;
        Module = module;
        Job = job;
        Slot = slot;
        Parameters = parameters ?? new Dictionary<string, string>(StringComparer.Ordinal);
        Trigger = trigger;
        MissedSlot = missedSlot;
        RequestedBy = requestedBy;
        ExecutionId = Guid.NewGuid();
        StartedUtc = runtime.Clock.GetUtcNow();
        Log = new ExecutionLog(runtime, ExecutionId);
    }

    public Guid ExecutionId { get; }
    public string Module { get; }
    public string Job { get; }
    public DateTimeOffset Slot { get; }
    public DateTimeOffset StartedUtc { get; }
    public IReadOnlyDictionary<string, string> Parameters { get; }
    public RunTrigger Trigger { get; }
    public DateTimeOffset? MissedSlot { get; }
    public string? RequestedBy { get; }

    /// <summary>Who asked to cancel this run; null while nobody has.</summary>
    public string? CancelledBy { get; set; }

    /// <summary>The result message of a run cancelled on request (CORE-1012, naming who).</summary>
    public LocalizedMessage CancelMessage => new(CoreCodes.JobCancelledByUser, CancelledBy ?? "?");

    /// <summary>The results recorded so far, in order.</summary>
    public IReadOnlyList<JobResult> Results
    {
        get
        {
            lock (_gate)
            {
                return _results.ToArray();
            }
        }
    }

    public ExecutionLog Log { get; }
    public MessageCatalog Catalog => _runtime.Catalog;
    public CultureInfo Language => _runtime.Language;
    public TimeProvider Clock => _runtime.Clock;
    public IResultStore Store => _runtime.Store;
    public INotifier Notifier => _runtime.Notifier;

    /// <summary>Writes the execution row and the start lines (who started it, version and plan).
    /// Best effort: a store that cannot take it does not stop the run.</summary>
    public async Task BeginExecutionAsync()
    {
        try
        {
            await Store.BeginExecutionAsync(new JobExecution(
                    ExecutionId, Module, Job, Trigger, RequestedBy ?? string.Empty, StartedUtc), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogExecutionStoreFailed(_runtime.Logger, ExecutionId, SecretRedactor.Redact(ex.Message));
        }

        Log.Info(Trigger == RunTrigger.Scheduled
            ? new LocalizedMessage(CoreCodes.StartedByScheduler,
                MissedSlot?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty)
            : string.IsNullOrWhiteSpace(RequestedBy)
                ? new LocalizedMessage(CoreCodes.StartedByUser, Catalog.Format(new LocalizedMessage(CoreCodes.StartedByUnknownUser), Language))
                : new LocalizedMessage(CoreCodes.StartedByUser, RequestedBy));
        Log.Info(new LocalizedMessage(CoreCodes.AgentVersionPlan,
            ProductInfo.Version, ProductInfo.PlanName(Catalog, Language, ProductInfo.Plan)));
    }

    /// <summary>Drops the execution row of a run that did nothing worth keeping.</summary>
    public async Task DiscardExecutionAsync()
    {
        await Log.FlushAsync().ConfigureAwait(false);
        try
        {
            await Store.DiscardExecutionAsync(ExecutionId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogExecutionStoreFailed(_runtime.Logger, ExecutionId, SecretRedactor.Redact(ex.Message));
        }
    }

    /// <summary>Writes the closing line and closes the execution row with the run's overall
    /// status: the worst result, or cancelled/interrupted when the run was stopped.</summary>
    public async Task CompleteExecutionAsync(bool cancelled)
    {
        var status = cancelled
            ? CancelledBy is not null ? JobStatus.Cancelled : JobStatus.Interrupted
            : Results.Select(r => r.Status).DefaultIfEmpty(JobStatus.Success).MaxBy(Severity);
        var (level, code) = status switch
        {
            JobStatus.Success => (RunLogLevel.Info, CoreCodes.FinishedSuccess),
            JobStatus.Warning => (RunLogLevel.Warning, CoreCodes.FinishedWarning),
            JobStatus.Cancelled => (RunLogLevel.Warning, CoreCodes.FinishedCancelled),
            JobStatus.Interrupted => (RunLogLevel.Error, CoreCodes.FinishedInterrupted),
            _ => (RunLogLevel.Error, CoreCodes.FinishedFailed),
        };
        Log.Add(level, new LocalizedMessage(code));
        // The finish line reaches the store before the row is closed, so it cannot overtake the story.
        await Log.FlushAsync().ConfigureAwait(false);
        try
        {
            await Store.CompleteExecutionAsync(ExecutionId, Clock.GetUtcNow(), status, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogExecutionStoreFailed(_runtime.Logger, ExecutionId, SecretRedactor.Redact(ex.Message));
        }
    }

    /// <summary>Waits for the lock of one subject of this module; disposing the result frees it.</summary>
    public Task<IDisposable> AcquireSubjectLockAsync(string subject, CancellationToken cancellationToken) =>
        _runtime.Locks.AcquireSubjectAsync(Module + "/" + subject, cancellationToken);

    /// <summary>
    /// Runs one unit of work and records its outcome as one result: journaled before it starts,
    /// stored with the result when it ends, its temporary files deleted. A failure becomes a
    /// Failed result (the exception in the run log as CORE-4020); a cancellation becomes a
    /// Cancelled (on request) or Interrupted result and is then passed on.
    /// </summary>
    public async Task<JobResult> RunWorkAsync(
        string? subject,
        Func<WorkItem, CancellationToken, Task<JobOutcome>> work,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(work);
        var runId = Guid.NewGuid();
        var started = Clock.GetUtcNow();
        var item = new WorkItem(_runtime, runId);
        await Store.BeginRunAsync(new JournalEntry(runId, Module, Job, subject ?? string.Empty, started, []),
            CancellationToken.None).ConfigureAwait(false);

        JobOutcome outcome;
        Exception? cancellation = null;
        try
        {
            outcome = await work(item, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            cancellation = ex;
            outcome = CancelledBy is not null
                ? new JobOutcome(JobStatus.Cancelled, CancelMessage)
                : new JobOutcome(JobStatus.Interrupted, new LocalizedMessage(CoreCodes.JobInterrupted));
        }
        catch (SdlException ex)
        {
            Log.Error(new LocalizedMessage(CoreCodes.TechnicalDetail, ex.ToString()), subject);
            outcome = JobOutcome.Failed(ex.UserMessage);
        }
        catch (Exception ex)
        {
            Log.Error(new LocalizedMessage(CoreCodes.TechnicalDetail, ex.ToString()), subject);
            outcome = JobOutcome.Failed(new LocalizedMessage(CoreCodes.UnexpectedError, ex.GetType().Name, ex.Message));
        }

        _runtime.DeleteTempFiles(item.TempFiles);
        var result = await Store.CompleteRunAsync(
                _runtime.Record(runId, Module, Job, subject, started, outcome, ExecutionId), CancellationToken.None)
            .ConfigureAwait(false);
        lock (_gate)
        {
            _results.Add(result);
        }
        Log.Add(result.Status switch
        {
            JobStatus.Success => RunLogLevel.Info,
            JobStatus.Warning or JobStatus.Cancelled => RunLogLevel.Warning,
            _ => RunLogLevel.Error,
        }, outcome.Message, subject);

        if (cancellation is not null)
            ExceptionDispatchInfo.Throw(cancellation);
        return result;
    }

    /// <summary>Runs one unit of work that has no subject of its own.</summary>
    public Task<JobResult> RunWorkAsync(
        Func<WorkItem, CancellationToken, Task<JobOutcome>> work,
        CancellationToken cancellationToken) =>
        RunWorkAsync(null, work, cancellationToken);

    private static int Severity(JobStatus status) => status switch
    {
        JobStatus.Success => 0,
        JobStatus.Warning => 1,
        JobStatus.Cancelled => 2,
        JobStatus.Interrupted => 3,
        _ => 4,
    };

    [LoggerMessage(Level = LogLevel.Warning, Message = "Execution {ExecutionId} could not be written to the store: {Error}")]
    private static partial void LogExecutionStoreFailed(ILogger logger, Guid executionId, string error);
}
