namespace VelleTor.Core.Jobs;

/// <summary>
/// What started a run.
/// </summary>
public enum RunTrigger
{
    /// <summary>
    /// Manual matches the on-demand start line, CORE-4002.
    /// </summary>
    Scheduled,
    Manual
}
