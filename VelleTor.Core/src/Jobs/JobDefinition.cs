namespace VelleTor.Core.Jobs;

/// <summary>
/// A job as a module offers it to the scheduler: its name, its cron schedule (5 fields, local
/// time) and the work itself.
/// </summary>
public sealed record JobDefinition(string Name, string Schedule, IJob Job)
{
    /// <summary>Heavy jobs take the one heavy slot of the <see cref="LockManager"/>.</summary>
    public JobWeight Weight { get; init; } = JobWeight.Light;

    /// <summary>What happens to slots missed while the service was down.</summary>
    public MissedRunPolicy MissedRun { get; init; } = MissedRunPolicy.RunOnce;

    /// <summary>Run once when the scheduler starts, besides the schedule.</summary>
    public bool RunAtStart { get; init; }

    /// <summary>Keep a run in the execution log even when it produced no result.</summary>
    public bool RecordEmptyRuns { get; init; }
}
