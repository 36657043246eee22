namespace VelleTor.Core.Cloud;

/// <summary>
/// Supplies queued cloud sends.
/// </summary>
public interface ICloudUploadSource
{
    /// <summary>
    /// Returns the items queued after an instant.
    /// </summary>
    /// <param name="afterUtc">Only items queued after this instant.</param>
    /// <param name="limit">The most items to return.</param>
    IReadOnlyList<CloudUploadItem> GetNewer(DateTimeOffset afterUtc, int limit);
}
