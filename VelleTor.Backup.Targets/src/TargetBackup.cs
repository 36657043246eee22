namespace VelleTor.Backup.Targets;

/// <summary>A physical backup object paired with its optional manifest entry.</summary>
/// <param name="Info">Parsed backup identity.</param>
/// <param name="File">Remote file metadata observed by the target.</param>
/// <param name="Entry">Matching trusted manifest entry, or <see langword="null"/> for an orphan.</param>
public sealed record TargetBackup(SdlFileInfo Info, RemoteFile File, ManifestEntry? Entry)
{
    /// <summary>Physical file name for downloads and manual deletion.</summary>
    public string FileName => File.Name;

    /// <summary>Whether a valid manifest entry exists for this object.</summary>
    public bool InManifest => Entry is not null;
}
