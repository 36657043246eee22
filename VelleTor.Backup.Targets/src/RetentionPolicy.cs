namespace VelleTor.Backup.Targets;

/// <summary>Backup retention settings.</summary>
public sealed class RetentionPolicy
{
    /// <summary>Maximum per-frequency retention count.</summary>
    public const int MaxValue = 3650;
    /// <summary>Number of days to keep daily backups.</summary>
    public int Daily { get; set; } = 7;

    /// <summary>Number of weeks to keep weekly backups.</summary>
    public int Weekly { get; set; } = 4;

    /// <summary>Number of months to keep monthly backups.</summary>
    public int Monthly { get; set; } = 6;

    /// <summary>Whether retention contains at least one positive bounded keeper.</summary>
    /// <returns><see langword="true"/> when policy is deletion-safe.</returns>
    public bool IsValid() => Daily is >= 0 and <= MaxValue &&
        Weekly is >= 0 and <= MaxValue &&
        Monthly is >= 0 and <= MaxValue &&
        Daily + Weekly + Monthly > 0;
}
