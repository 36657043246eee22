namespace VelleTor.Core.Jobs;

/// <summary>
/// One unit of work the orchestrator knows how to run.
/// </summary>
public interface IJob
{
    /// <summary>
    /// Runs the job.
    /// </summary>
    /// <param name="context">Context for logging, score, attempt.</param>
    /// <param name="cancellationToken">Triggers job cancellation.</param>
    Task ExecuteAsync(JobContext context, CancellationToken cancellationToken);
}
