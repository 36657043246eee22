namespace VelleTor.Backup.Sql;

/// <summary>One step of a restore: either a FULL WITH MOVE/REPLACE/NORECOVERY or DIFF/LOG WITH NORECOVERY/RECOVERY.</summary>
/// <param name="ServerSidePath">DEVICE operand passed to RESTORE: <b>the file's actual path on the SQL Server machine</b>.</param>
public sealed record RestoreStep(
    string TestDatabase,
    string ServerSidePath,
    BackupKind Kind,
    bool Recover,
    IReadOnlyList<RestoreMove>? Moves = null);
