namespace VelleTor.Backup.Targets;

/// <summary>One backup file in a target's manifest: what it holds and where its chain starts.</summary>
public sealed class ManifestEntry
{
    public string FileName { get; init; } = string.Empty;

    public string Server { get; init; } = string.Empty;

    public string Database { get; init; } = string.Empty;

    public BackupFileType Type { get; init; }

    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>Size of the .sdlb file.</summary>
    public long SizeBytes { get; init; }

    /// <summary>Size of the .bak the package was made from, when known.</summary>
    public long? BakSizeBytes { get; init; }

    /// <summary>SHA-256 of the .sdlb file, hex.</summary>
    public string? Sha256 { get; init; }

    /// <summary>For a DIFF or log, the file name of the FULL it is based on.</summary>
    public string? BaseFullFileName { get; init; }

    public string? FirstLsn { get; init; }

    public string? LastLsn { get; init; }

    /// <summary>The backup job that wrote the file.</summary>
    public string? JobId { get; init; }

    /// <summary>A COPY_ONLY backup, which starts no chain.</summary>
    public bool CopyOnly { get; init; }
}
