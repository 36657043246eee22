namespace VelleTor.Modules.Backup;

/// <summary>Steps of a backup or restore-test run.</summary>
public enum BackupStep
{
    /// <summary>
    /// Download through Compare belong to restore-test runs.
    /// </summary>
    Starting,
    SqlBackup,
    Verify,
    Package,
    Upload,
    Download,
    Decrypt,
    Restore,
    CheckDb,
    Compare,
}
