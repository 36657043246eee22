namespace VelleTor.Core.Cloud;

using VelleTor.Core.Results;

/// <summary>
/// Maps a job result to the payload sent to the cloud.
/// </summary>
public interface ICloudRunMapper
{
    /// <summary>
    /// Maps one job result.
    /// </summary>
    /// <param name="result">The job result.</param>
    /// <returns>The cloud payload.</returns>
    CloudRunPayload Map(JobResult result);
}
