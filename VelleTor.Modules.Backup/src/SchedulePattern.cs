namespace VelleTor.Modules.Backup;

/// <summary>How a job's schedule repeats.</summary>
public enum SchedulePattern
{
    /// <summary>
    /// The watchdog reads the gap between runs from the schedule.
    /// </summary>
    Daily,
    Weekly,
    Monthly,
    EveryMinutes,
    EveryHours,
}
