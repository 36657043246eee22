namespace VelleTor.Backup.Targets;

/// <summary>How a backup file was taken; the name carries it as FULL, DIFF or LOG.</summary>
public enum BackupFileType
{
    Full,
    Diff,
    Log,
}
