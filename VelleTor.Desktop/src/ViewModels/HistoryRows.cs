using VelleTor.Core.Results;

namespace VelleTor.Desktop.ViewModels;

/// <summary>One row of the execution history.</summary>
public sealed record HistoryRow(string Time, string Job, string Database,
    JobStatus Status, string StatusText, string Size, string Duration, string Message,
    string Checksum, DateTimeOffset FinishedAt = default, long SizeBytes = 0,
    TimeSpan DurationValue = default, Guid? ExecutionId = null);

/// <summary>One line of a run's log.</summary>
public sealed record HistoryLogRow(string Time, RunLogLevel Level, string Text);
