namespace VelleTor.Backup.Targets;

/// <summary>ManifestStore.cs | Reads/writes a target's manifest through ReadTextAsync/WriteTextAsync — valid for any <see cref="IBackupTarget"/>.</summary>
public static class ManifestStore
{
    /// <summary>No manifest = new empty manifest (legitimate on first use of the target).</summary>
    public static async Task<BackupManifest> ReadAsync(IBackupTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        var text = await target.ReadTextAsync("velletor-manifest.json", cancellationToken)
            .ConfigureAwait(false);
        return text is null ? new BackupManifest() : BackupManifest.Parse(text, target.Id);
    }

    public static Task WriteAsync(IBackupTarget target, BackupManifest manifest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(manifest);
        return target.WriteTextAsync("velletor-manifest.json", manifest.ToJson(), cancellationToken);
    }
}
