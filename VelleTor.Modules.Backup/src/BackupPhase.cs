namespace VelleTor.Modules.Backup;

/// <summary>Phases of a backup run.</summary>
public enum BackupPhase
{
    /// <summary>
    /// Stages of one backup run, in order.
    /// </summary>
    SqlBackup,
    Verify,
    Package,
    Upload,
}
