namespace VelleTor.Modules.Backup;

/// <summary>
/// Free space on a path's volume. It is an interface so that the space thresholds can be tested without a real disk.
/// </summary>
internal interface IFreeSpaceProbe
{
    /// <summary>Free bytes on the path's volume; <c>null</c> when this cannot be checked (UNC path, volume gone).</summary>
    long? GetAvailableBytes(string path);
}
