using VelleTor.Backup.Packaging;

namespace VelleTor.Modules.Backup;

/// <summary>Packs a SQL Server backup file into a package for upload.</summary>
internal interface IBackupPackager
{
    /// <summary>
    /// Writes the package at sdlbPath from the backup file at bakPath; progress reports a byte
    /// count as a long.
    /// </summary>
    Task<SdlbWriteResult> PackageAsync(
        string bakPath,
        string sdlbPath,
        SdlbMetadata metadata,
        IProgress<long>? progress,
        CancellationToken cancellationToken);
}
