using System.Globalization;
using Microsoft.Extensions.Logging;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;
using VelleTor.Core.Security;

namespace VelleTor.Core.Jobs;

/// <summary>The live description of a run: lines to the screen (a bounded tail, live
/// event) and to the store (every line permanently, best effort — a full or locked
/// store does not fail the task). The text is converted at once — secrets, language and
/// time captured — then both receivers get the same rendered line; the parameters stay
/// in the store, so re-rendering in another language is an open operation.</summary>
public sealed partial class ExecutionLog
{
    /// <summary>The live tail; the full record is in the store.</summary>
    public const int TailLimit = 100;

    private readonly JobRuntime _runtime;

    /// <summary>
    /// One lock guards the tail, the sequence counter and the store chain together, so Seq order,
    /// tail order and store order always agree.
    /// </summary>
    private readonly Lock _gate = new();

    private readonly List<RunLogLine> _tail = new();

    // Stores go out one after another, so the database sees the lines in order even
    // though this object is fire-and-forget.
    private Task _writes = Task.CompletedTask;

    /// <summary>
    /// Starts at zero and is pre-incremented, so the first line of a run is Seq 1.
    /// </summary>
    private int _seq;

    internal ExecutionLog(JobRuntime runtime, Guid executionId)
    {
        _runtime = runtime;
        ExecutionId = executionId;
    }

    public Guid ExecutionId { get; }

    /// <summary>The last <see cref="TailLimit"/> lines, in order.</summary>
    public IReadOnlyList<RunLogLine> Tail
    {
        get
        {
            lock (_gate)
            {
                // A copy, so callers enumerate a snapshot that later lines cannot change under
                // them.
                return _tail.ToArray();
            }
        }
    }

    public event Action<RunLogLine>? LineAdded;

    public void Info(LocalizedMessage message, string? subject = null)
    {
        Add(RunLogLevel.Info, message, subject);
    }

    public void Warning(LocalizedMessage message, string? subject = null)
    {
        Add(RunLogLevel.Warning, message, subject);
    }

    public void Error(LocalizedMessage message, string? subject = null)
    {
        Add(RunLogLevel.Error, message, subject);
    }

    public void Add(RunLogLevel level, LocalizedMessage message, string? subject = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Read once, so the rendered text and the recorded language name agree even if the session
        // language changes mid-call.
        CultureInfo culture = _runtime.Language;
        RunLogLine line;
        lock (_gate)
        {
            line = new RunLogLine(
                ExecutionId,
                ++_seq,
                _runtime.Clock.GetUtcNow(),
                level,
                subject,
                message.Code,
                message.Args.Select(SecretRedactor.Redact).ToArray(),
                SecretRedactor.Redact(_runtime.Catalog.Format(message, culture)),
                culture.Name);
            // Bounded tail: the 101st line drops the oldest, so Count never exceeds TailLimit.
            _tail.Add(line);
            if (_tail.Count > TailLimit)
            {
                _tail.RemoveAt(0);
            }
            // Chained inside the lock so stores run in Seq order. StoreAsync catches store
            // failures itself, so one failed line does not stop the later ones.
            _writes = StoreAsync(_writes, line);
        }
        // Raised outside the lock, so a slow or re-entrant handler cannot block other writers. A
        // handler's exception is logged and never reaches the caller.
        try
        {
            LineAdded?.Invoke(line);
        }
        catch (Exception ex)
        {
            LogListenerFailed(_runtime.Logger, SecretRedactor.Redact(ex.Message));
        }
    }

    /// <summary>Every line written so far has reached the store; the run's own final
    /// statement, so the finish line cannot overtake the story in the record.</summary>
    public Task FlushAsync()
    {
        // Only the chain as it stands now; lines added after this call are not awaited.
        lock (_gate)
        {
            return _writes;
        }
    }

    private async Task StoreAsync(Task previous, RunLogLine line)
    {
        await previous.ConfigureAwait(false);
        try
        {
            await _runtime.Store.AppendLogAsync(line, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogStoreFailed(_runtime.Logger, line.Code, SecretRedactor.Redact(ex.Message));
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Run log line {Code} could not be stored: {Error}")]
    private static partial void LogStoreFailed(ILogger logger, string code, string error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A run log listener failed: {Error}")]
    private static partial void LogListenerFailed(ILogger logger, string error);
}
