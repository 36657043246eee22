/*
 * Holds the services every job shares (result store, message catalog, locks, clock, session
 * language, logger, notifier) and the housekeeping run around jobs. Recovery reads unfinished
 * journal entries, deletes their temp files, builds an "interrupted" result through Record and
 * completes each run in the store, then closes every still-open execution with a final error log
 * line. Record turns an outcome into a stored result, formatting and redacting its message in the
 * current language. Log pruning and execution closing log their failures instead of throwing,
 * except for cancellation.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using VelleTor.Core.Localization;
using VelleTor.Core.Notifications;
using VelleTor.Core.Results;
using VelleTor.Core.Security;

namespace VelleTor.Core.Jobs;

public sealed partial class JobRuntime
{
    /// <summary>
    /// Kept as a delegate so Language is evaluated on every access rather than fixed at
    /// construction.
    /// </summary>
    private readonly Func<CultureInfo> _language;

    public JobRuntime(
        IResultStore store,
        MessageCatalog catalog,
        LockManager locks,
        TimeProvider clock,
        Func<CultureInfo> language,
        ILogger logger,
        INotifier? notifier = null)
    {
        this.Store = store;
        this.Catalog = catalog;
        this.Locks = locks;
        this.Clock = clock;
        _language = language;
        this.Logger = logger;
        // A missing notifier becomes the shared no-op instance, so callers can use Notifier
        // without a null check.
        this.Notifier = notifier ?? NullNotifier.Instance;
    }

    /// <summary>How long run detail and the run notebook are kept. One fixed period for
    /// everything the log holds, so no configuration surface for it is promised.</summary>
    public static readonly TimeSpan RunLogRetention = TimeSpan.FromDays(90);

    public IResultStore Store { get; }

    public MessageCatalog Catalog { get; }

    public LockManager Locks { get; }

    public TimeProvider Clock { get; }

    /// <summary>The session language, read anew at each call.</summary>
    public CultureInfo Language => _language();

    public ILogger Logger { get; }

    public INotifier Notifier { get; }

    /// <summary>Finishes transactions left unfinished last time, on the "interrupted"
    /// basis (a lost system leaves nothing better). Temp files are deleted too; gone
    /// ones are normal. Returns the transactions recovered.</summary>
    public async Task<IReadOnlyList<JobResult>> RecoverInterruptedRunsAsync(CancellationToken cancellationToken)
    {
        var recovered = new List<JobResult>();
        IReadOnlyList<JournalEntry> unfinished =
            await Store.GetUnfinishedRunsAsync(cancellationToken).ConfigureAwait(false);
        foreach (JournalEntry entry in unfinished)
        {
            // Temp files go first; their failures are only logged, so the run is still completed.
            DeleteTempFiles(entry.TempPaths);
            var outcome = new JobOutcome(
                JobStatus.Interrupted,
                new LocalizedMessage("CORE-1006"));
            // The start time comes from the journal while Record stamps the finish time from the
            // clock, so the result spans the run up to recovery.
            JobResult result = Record(
                entry.RunId, entry.Module, entry.Job, entry.Subject, entry.StartedUtc, outcome);
            // The result the store returns from completion is what gets collected, not the one
            // built locally.
            recovered.Add(await Store.CompleteRunAsync(result, cancellationToken).ConfigureAwait(false));
        }
        // Runs after every journal entry is processed; its own failures are swallowed, so recovery
        // still returns the list.
        await CloseUnfinishedExecutionsAsync(cancellationToken).ConfigureAwait(false);
        return recovered;
    }

    /// <summary>Runs closed the same way recovery closes runs: later and loudly, never a
    /// permanently "running" hour in the list. The last line keeps what was known.</summary>
    private async Task CloseUnfinishedExecutionsAsync(CancellationToken cancellationToken)
    {
        try
        {
            IReadOnlyList<JobExecution> unfinished =
                await Store.GetUnfinishedExecutionsAsync(cancellationToken).ConfigureAwait(false);
            foreach (JobExecution execution in unfinished)
            {
                IReadOnlyList<RunLogLine> lines =
                    await Store.GetLogLinesAsync(execution.ExecutionId, cancellationToken).ConfigureAwait(false);
                var message = new LocalizedMessage("CORE-1006");
                // Read once so the formatted text and the recorded culture name come from the same
                // language.
                CultureInfo culture = Language;
                // The closing line continues the execution's numbering: with stored lines numbered
                // 1 to 7 it gets 8, and with none it gets 1.
                await Store.AppendLogAsync(new RunLogLine(
                    execution.ExecutionId,
                    (lines.Count == 0 ? 0 : lines.Max(l => l.Seq)) + 1,
                    Clock.GetUtcNow(),
                    RunLogLevel.Error,
                    null,
                    message.Code,
                    Array.Empty<string>(),
                    Catalog.Format(message, culture),
                    culture.Name), cancellationToken).ConfigureAwait(false);
                // Marking the execution interrupted after the line is appended keeps the last line
                // in place before the execution is closed.
                await Store.CompleteExecutionAsync(
                        execution.ExecutionId, Clock.GetUtcNow(), JobStatus.Interrupted, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogRunLogPruneFailed(Logger, SecretRedactor.Redact(ex.Message));
        }
    }

    /// <summary>Drops run log older than <see cref="RunLogRetention"/>. Best effort:
    /// housekeeping does not fail a task.</summary>
    public async Task PruneRunLogAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The cutoff is the current clock time minus RunLogRetention, so records older than 90
            // days are dropped.
            int removed = await Store.PruneRunLogAsync(
                    Clock.GetUtcNow() - RunLogRetention, cancellationToken)
                .ConfigureAwait(false);
            // Only an actual removal is logged; a pass that deleted nothing stays silent.
            if (removed > 0)
            {
                LogRunLogPruned(Logger, removed);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogRunLogPruneFailed(Logger, SecretRedactor.Redact(ex.Message));
        }
    }

    internal JobResult Record(
        Guid runId,
        string module,
        string job,
        string? subject,
        DateTimeOffset startedUtc,
        JobOutcome outcome,
        Guid? executionId = null)
    {
        // Captured once so Description is formatted in the same culture whose name is stored in
        // Language.
        CultureInfo culture = Language;
        // Message arguments and the formatted description both pass through SecretRedactor before
        // being stored, while the message code stays unredacted for later re-rendering.
        return new JobResult
        {
            RunId = runId,
            ExecutionId = executionId,
            Module = module,
            Job = job,
            Subject = subject,
            StartedUtc = startedUtc,
            FinishedUtc = Clock.GetUtcNow(),
            SizeBytes = outcome.SizeBytes,
            Checksum = outcome.Checksum,
            Details = outcome.Details,
            Status = outcome.Status,
            MessageCode = outcome.Message.Code,
            MessageArgs = outcome.Message.Args.Select(SecretRedactor.Redact).ToArray(),
            Description = SecretRedactor.Redact(Catalog.Format(outcome.Message, culture)),
            Language = culture.Name
        };
    }

    internal void DeleteTempFiles(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            try
            {
                // A path that no longer exists is skipped without logging.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and permission errors are caught; each is logged with its path and the
                // loop moves on to the next file, while any other exception propagates.
                LogTempDeleteFailed(Logger, ex, path);
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Run log: {Count} old record(s) removed")]
    private static partial void LogRunLogPruned(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Run log housekeeping failed: {Error}")]
    private static partial void LogRunLogPruneFailed(ILogger logger, string error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Temporary file {Path} could not be deleted")]
    private static partial void LogTempDeleteFailed(ILogger logger, Exception exception, string path);
}
