namespace VelleTor.Modules.Backup;

/// <summary><see cref="IFreeSpaceProbe"/> over the volume the path's root names.</summary>
internal sealed class FreeSpaceProbe : IFreeSpaceProbe
{
    /// <summary>Free bytes for the service account on the path's volume; <c>null</c> for a UNC path or a volume that cannot be read.</summary>
    public long? GetAvailableBytes(string path)
    {
        if (StagingRules.IsUnc(path))
            return null;
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
