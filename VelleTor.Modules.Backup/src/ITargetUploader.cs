using VelleTor.Backup.Targets;

namespace VelleTor.Modules.Backup;

/// <summary>Sends a package to the configured targets.</summary>
internal interface ITargetUploader
{
    /// <summary>
    /// The result comes back as a DispatchResult covering the listed targets, not as a single
    /// outcome.
    /// </summary>
    Task<DispatchResult> UploadAsync(
        BackupUpload upload, IReadOnlyList<TargetOptions> targets, CancellationToken cancellationToken);
}
