namespace VelleTor.Core.Jobs;

/// <summary>
/// What to do about a scheduled run that was missed.
/// </summary>
public enum MissedRunPolicy
{
    /// <summary>
    /// Skip drops a missed slot; RunOnce runs once however many were missed.
    /// </summary>
    Skip,
    RunOnce
}
