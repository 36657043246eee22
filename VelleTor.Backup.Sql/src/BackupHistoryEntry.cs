namespace VelleTor.Backup.Sql;

/// <summary>
/// One msdb.dbo.backupset row of the chain snapshot (<see cref="BackupChainInspector"/>), the input
/// <see cref="BackupChainRules"/> decides on.
/// </summary>
/// <param name="BackupSetId"><c>backup_set_id</c> — grows with every backup, so it orders the history.</param>
/// <param name="BackupSetUuid"><c>backup_set_uuid</c>.</param>
/// <param name="Kind">Full, differential or log.</param>
/// <param name="Name"><c>name</c>, or null.</param>
/// <param name="Description"><c>description</c>, or null.</param>
/// <param name="FirstLsn"><c>first_lsn</c>.</param>
/// <param name="LastLsn"><c>last_lsn</c>.</param>
/// <param name="Start"><c>backup_start_date</c> (server time).</param>
/// <param name="Finish"><c>backup_finish_date</c> (server time).</param>
/// <param name="IsCopyOnly"><c>is_copy_only</c>.</param>
public sealed record BackupHistoryEntry(
    long BackupSetId,
    Guid BackupSetUuid,
    BackupKind Kind,
    string? Name,
    string? Description,
    decimal FirstLsn,
    decimal LastLsn,
    DateTime Start,
    DateTime Finish,
    bool IsCopyOnly)
{
    /// <summary>Whether the set carries our <see cref="BackupTag"/> in both name and description.</summary>
    public bool IsOurs => BackupTag.IsOurs(Name, Description);
}
