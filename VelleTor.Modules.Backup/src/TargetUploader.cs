using VelleTor.Backup.Targets;

namespace VelleTor.Modules.Backup;

/// <summary><see cref="ITargetUploader"/> over the <see cref="TargetDispatcher"/>, opening each target through <paramref name="openTarget"/>.</summary>
internal sealed class TargetUploader(TargetDispatcher dispatcher, Func<TargetOptions, IBackupTarget> openTarget) : ITargetUploader
{
    public Task<DispatchResult> UploadAsync(BackupUpload upload, IReadOnlyList<TargetOptions> targets,
        CancellationToken cancellationToken) =>
        dispatcher.DispatchAsync(upload, targets, openTarget, cancellationToken);
}
