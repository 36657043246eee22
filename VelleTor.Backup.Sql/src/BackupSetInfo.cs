namespace VelleTor.Backup.Sql;

/// <summary>
/// The msdb.dbo.backupset row of one finished backup, read back by its description tag.
/// </summary>
/// <param name="DatabaseName">Database the set belongs to.</param>
/// <param name="BackupSetUuid"><c>backup_set_uuid</c> — the identity a differential or log chain refers to.</param>
/// <param name="Kind">Full, differential or log (<c>type</c> D / I / L).</param>
/// <param name="FirstLsn"><c>first_lsn</c>.</param>
/// <param name="LastLsn"><c>last_lsn</c>.</param>
/// <param name="CheckpointLsn"><c>checkpoint_lsn</c>.</param>
/// <param name="DatabaseBackupLsn"><c>database_backup_lsn</c> — the full the set is based on.</param>
/// <param name="DifferentialBaseGuid"><c>differential_base_guid</c>, or null.</param>
/// <param name="BackupSizeBytes"><c>backup_size</c> in bytes.</param>
/// <param name="CompressedBackupSizeBytes"><c>compressed_backup_size</c>, or the backup size when the server has none.</param>
/// <param name="Start"><c>backup_start_date</c> (server time).</param>
/// <param name="Finish"><c>backup_finish_date</c> (server time).</param>
/// <param name="HasChecksums"><c>has_backup_checksums</c>.</param>
/// <param name="IsCopyOnly"><c>is_copy_only</c>.</param>
public sealed record BackupSetInfo(
    string DatabaseName,
    Guid BackupSetUuid,
    BackupKind Kind,
    decimal FirstLsn,
    decimal LastLsn,
    decimal CheckpointLsn,
    decimal DatabaseBackupLsn,
    Guid? DifferentialBaseGuid,
    long BackupSizeBytes,
    long CompressedBackupSizeBytes,
    DateTime Start,
    DateTime Finish,
    bool HasChecksums,
    bool IsCopyOnly);
