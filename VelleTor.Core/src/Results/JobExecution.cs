using VelleTor.Core.Jobs;

namespace VelleTor.Core.Results;

/// <summary>
/// One job run: who ran what, when, and how. <see cref="FinishedUtc"/> and
/// <see cref="Status"/> stay <c>null</c> while the run is still going.
/// </summary>
public sealed record JobExecution(
    Guid ExecutionId,
    string Module,
    string Job,
    RunTrigger Trigger,
    string RequestedBy,
    DateTimeOffset StartedUtc,
    DateTimeOffset? FinishedUtc = null,
    JobStatus? Status = null)
{
    /// <summary>Wall-clock duration once the run has finished; <c>null</c> while still running.</summary>
    public TimeSpan? Duration => FinishedUtc - StartedUtc;
}
