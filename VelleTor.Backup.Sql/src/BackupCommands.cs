/*
 * Picks one fixed T-SQL text for a backup from the kind, the compression option and the copy-only
 * flag; callers then bind @db, @path, @name and @desc as parameters. ChooseCompression reduces the
 * user's request and the server's support to one of three options, which select the COMPRESSION
 * clause. The public Backup overload sends normal backups to the private switch and allows
 * copy-only only for full backups. VerifyOnly checks a written file.
 */
namespace VelleTor.Backup.Sql;

/// <summary>The T-SQL builder for BACKUP/RESTORE files: the ONLY place with file-related T-SQL.
/// Every content value (db, path, name, description) arrives as a parameter, never a concatenation.
/// STATS = 10 (a % progress event every 10%); backups are always WITH CHECKSUM.</summary>
internal static class BackupCommands
{
    /// <summary>
    /// The texts below hard-code STATS = 10 rather than reading this constant, so changing the
    /// interval means changing both.
    /// </summary>
    public const int StatsPercent = 10;

    // Omitted leaves compression to the server default; On/Off are an explicit setting.
    private const string FullOmitted =
        "BACKUP DATABASE @db TO DISK = @path WITH CHECKSUM, FORMAT, INIT, STATS = 10, NAME = @name, DESCRIPTION = @desc;";
    /// <summary>
    /// FORMAT and INIT overwrite the target file with a new media set, so each file holds exactly
    /// one backup set.
    /// </summary>
    private const string FullOn =
        "BACKUP DATABASE @db TO DISK = @path WITH CHECKSUM, FORMAT, INIT, STATS = 10, COMPRESSION, NAME = @name, DESCRIPTION = @desc;";
    private const string FullOff =
        "BACKUP DATABASE @db TO DISK = @path WITH CHECKSUM, FORMAT, INIT, STATS = 10, NO_COMPRESSION, NAME = @name, DESCRIPTION = @desc;";

    /// <summary>
    /// COPY_ONLY does not reset the differential base, and the inspector's full lookup excludes
    /// copy-only sets, so these backups never become the chain's full.
    /// </summary>
    private const string FullCopyOnlyOmitted =
        "BACKUP DATABASE @db TO DISK = @path WITH COPY_ONLY, CHECKSUM, FORMAT, INIT, STATS = 10, NAME = @name, DESCRIPTION = @desc;";
    private const string FullCopyOnlyOn =
        "BACKUP DATABASE @db TO DISK = @path WITH COPY_ONLY, CHECKSUM, FORMAT, INIT, STATS = 10, COMPRESSION, NAME = @name, DESCRIPTION = @desc;";
    private const string FullCopyOnlyOff =
        "BACKUP DATABASE @db TO DISK = @path WITH COPY_ONLY, CHECKSUM, FORMAT, INIT, STATS = 10, NO_COMPRESSION, NAME = @name, DESCRIPTION = @desc;";

    /// <summary>
    /// DIFFERENTIAL needs an existing base; BackupChainRules returns Differential only when that
    /// base is tagged as ours.
    /// </summary>
    private const string DiffOmitted = "BACKUP DATABASE @db TO DISK = @path WITH DIFFERENTIAL, CHECKSUM, FORMAT, INIT, STATS = 10, NAME = @name, DESCRIPTION = @desc;";
    private const string DiffOn = "BACKUP DATABASE @db TO DISK = @path WITH DIFFERENTIAL, CHECKSUM, FORMAT, INIT, STATS = 10, COMPRESSION, NAME = @name, DESCRIPTION = @desc;";
    private const string DiffOff = "BACKUP DATABASE @db TO DISK = @path WITH DIFFERENTIAL, CHECKSUM, FORMAT, INIT, STATS = 10, NO_COMPRESSION, NAME = @name, DESCRIPTION = @desc;";
    /// <summary>
    /// BACKUP LOG fails under the SIMPLE recovery model; the chain rules skip log requests for such
    /// databases before reaching here.
    /// </summary>
    private const string LogOmitted = "BACKUP LOG @db TO DISK = @path WITH CHECKSUM, FORMAT, INIT, STATS = 10, NAME = @name, DESCRIPTION = @desc;";
    private const string LogOn = "BACKUP LOG @db TO DISK = @path WITH CHECKSUM, FORMAT, INIT, STATS = 10, COMPRESSION, NAME = @name, DESCRIPTION = @desc;";
    private const string LogOff = "BACKUP LOG @db TO DISK = @path WITH CHECKSUM, FORMAT, INIT, STATS = 10, NO_COMPRESSION, NAME = @name, DESCRIPTION = @desc;";
    /// <summary>
    /// WITH CHECKSUM here re-checks the checksums that the backup texts wrote.
    /// </summary>
    public const string VerifyOnly = "RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM, STATS = 10;";

    public static string Backup(BackupKind kind, CompressionOption compression, bool copyOnly = false)
    {
        // Without copy-only, every kind is valid and the private overload picks the text.
        if (!copyOnly)
            return Backup(kind, compression);
        // With copy-only set, Differential or Log throws ArgumentException naming copyOnly.
        return kind switch
        {
            BackupKind.Full => compression switch
            {
                CompressionOption.Omitted => FullCopyOnlyOmitted,
                CompressionOption.On => FullCopyOnlyOn,
                CompressionOption.Off => FullCopyOnlyOff,
                _ => throw new ArgumentException("COPY_ONLY is only used for full backups.", nameof(copyOnly)),
            },
            _ => throw new ArgumentException("COPY_ONLY is only used for full backups.", nameof(copyOnly)),
        };
    }

    /// <summary>
    /// Any kind or compression value outside the listed ones throws ArgumentOutOfRangeException.
    /// </summary>
    private static string Backup(BackupKind kind, CompressionOption compression) =>
        kind switch
        {
            BackupKind.Full => compression switch
            {
                CompressionOption.Omitted => FullOmitted,
                CompressionOption.On => FullOn,
                CompressionOption.Off => FullOff,
                _ => throw new ArgumentOutOfRangeException(nameof(kind)),
            },
            BackupKind.Differential => compression switch
            {
                CompressionOption.Omitted => DiffOmitted,
                CompressionOption.On => DiffOn,
                CompressionOption.Off => DiffOff,
                _ => throw new ArgumentOutOfRangeException(nameof(kind)),
            },
            BackupKind.Log => compression switch
            {
                CompressionOption.Omitted => LogOmitted,
                CompressionOption.On => LogOn,
                CompressionOption.Off => LogOff,
                _ => throw new ArgumentOutOfRangeException(nameof(kind)),
            },
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

    /// <summary>
    /// Without server support the result is Omitted, so no clause is sent whatever was requested.
    /// With support, requested true gives On (COMPRESSION) and false gives Off (an explicit
    /// NO_COMPRESSION that overrides the server default).
    /// </summary>
    public static CompressionOption ChooseCompression(bool requested, bool supported) =>
        supported ? requested ? CompressionOption.On : CompressionOption.Off : CompressionOption.Omitted;
}
