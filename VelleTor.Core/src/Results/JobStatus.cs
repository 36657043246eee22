namespace VelleTor.Core.Results;

/// <summary>
/// The per-job terminal outcome, and the input to the run summary.
/// </summary>
public enum JobStatus
{
    /// <summary>
    /// The job completed with nothing worth putting a sentence on.
    /// </summary>
    Success,
    /// <summary>
    /// The job finished but something wants a look.
    /// </summary>
    Warning,
    /// <summary>
    /// The job failed.
    /// </summary>
    Failed,
    /// <summary>
    /// An on-demand request cancelled the job mid-run.
    /// </summary>
    Cancelled,
    /// <summary>
    /// The service stopped mid-run, e.g. the machine rebooted.
    /// </summary>
    Interrupted
}
