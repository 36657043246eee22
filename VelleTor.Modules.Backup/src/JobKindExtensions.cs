using VelleTor.Backup.Sql;

namespace VelleTor.Modules.Backup;

/// <summary>
/// ToBackupKind and ToJobKind are inverse only for Full, Differential and Log; ToJobKind maps every
/// other BackupKind to Log rather than throwing.
/// </summary>
public static class JobKindExtensions
{
    /// <summary>True for the three backup job kinds; false only for <see cref="JobKind.RestoreTest"/>.</summary>
    public static bool IsBackup(this JobKind kind) => kind != JobKind.RestoreTest;

    /// <summary>Converts a scheduled <see cref="JobKind"/> to the
    /// T-SQL <see cref="BackupKind"/>.</summary>
    /// <exception cref="InvalidOperationException"><paramref name="kind"/> is not Full,
    /// Differential or Log.</exception>
    public static BackupKind ToBackupKind(this JobKind kind) => kind switch
    {
        JobKind.Full => BackupKind.Full,
        JobKind.Differential => BackupKind.Differential,
        JobKind.Log => BackupKind.Log,
        _ => throw new InvalidOperationException($"Job kind '{kind}' is not a backup type."),
    };

    /// <summary>The reverse — used when evaluating the backup module's status.</summary>
    public static JobKind ToJobKind(this BackupKind kind) => kind switch
    {
        BackupKind.Full => JobKind.Full,
        BackupKind.Differential => JobKind.Differential,
        _ => JobKind.Log,
    };
}
