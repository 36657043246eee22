namespace VelleTor.Desktop.ViewModels;

/// <summary>The kinds of schedule the job editor offers; anything else is a custom cron line.</summary>
public enum ScheduleChoice
{
    Daily,
    Weekly,
    Monthly,
    EveryMinutes,
    EveryHours,
    Custom,
}
