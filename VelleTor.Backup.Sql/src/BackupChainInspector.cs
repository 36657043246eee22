/*
 * Reads the current backup chain of one database from the server in a single batched query and
 * passes it to BackupChainRules.Decide, which makes the decision without I/O. ReadSnapshotAsync
 * binds the database name, the exact tag names and the LIKE patterns, then reads five result sets
 * in a fixed order. The first is the database row; the other four are single-row backupset
 * lookups: the differential base, our last full, our last log and the latest log not tagged as
 * ours. ReadEntryAsync advances to each next result set, and ReadEntry maps one row.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using VelleTor.Core;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

/// <summary>Read-only reading of the chain actually on the server: the snapshot <see cref="BackupChainRules"/> decides on.</summary>
public sealed class BackupChainInspector(SqlConnectionFactory factory)
{
    // One batch: the recovery state and the differential base of the primary data file, then from msdb the base entry,
    // our last full, our last log and the latest foreign log, all filtered by this database's database_guid.
    private const string SnapshotQuery = """
        SET NOCOUNT ON;
        DECLARE @dbid int = DB_ID(@db);
        DECLARE @dbguid uniqueidentifier, @base uniqueidentifier;
        SELECT @dbguid = drs.database_guid FROM sys.database_recovery_status AS drs WHERE drs.database_id = @dbid;
        SELECT @base = mf.differential_base_guid FROM sys.master_files AS mf WHERE mf.database_id = @dbid AND mf.file_id = 1;

        SELECT d.database_id, d.recovery_model_desc, drs.last_log_backup_lsn, @base
        FROM sys.databases AS d
        LEFT JOIN sys.database_recovery_status AS drs ON drs.database_id = d.database_id
        WHERE d.database_id = @dbid;

        SELECT TOP (1) bs.backup_set_id, bs.backup_set_uuid, bs.type, bs.name, bs.description, bs.first_lsn, bs.last_lsn,
               bs.backup_start_date, bs.backup_finish_date, bs.is_copy_only
        FROM msdb.dbo.backupset AS bs
        WHERE @base IS NOT NULL AND bs.backup_set_uuid = @base
        ORDER BY bs.backup_set_id DESC;

        SELECT TOP (1) bs.backup_set_id, bs.backup_set_uuid, bs.type, bs.name, bs.description, bs.first_lsn, bs.last_lsn,
               bs.backup_start_date, bs.backup_finish_date, bs.is_copy_only
        FROM msdb.dbo.backupset AS bs
        WHERE bs.database_guid = @dbguid AND bs.type = 'D' AND bs.is_copy_only = 0
          AND bs.name = @fullName AND bs.description LIKE @descPattern
        ORDER BY bs.backup_set_id DESC;

        SELECT TOP (1) bs.backup_set_id, bs.backup_set_uuid, bs.type, bs.name, bs.description, bs.first_lsn, bs.last_lsn,
               bs.backup_start_date, bs.backup_finish_date, bs.is_copy_only
        FROM msdb.dbo.backupset AS bs
        WHERE bs.database_guid = @dbguid AND bs.type = 'L' AND bs.is_copy_only = 0
          AND bs.name = @logName AND bs.description LIKE @descPattern
        ORDER BY bs.backup_set_id DESC;

        SELECT TOP (1) bs.backup_set_id, bs.backup_set_uuid, bs.type, bs.name, bs.description, bs.first_lsn, bs.last_lsn,
               bs.backup_start_date, bs.backup_finish_date, bs.is_copy_only
        FROM msdb.dbo.backupset AS bs
        WHERE bs.database_guid = @dbguid AND bs.type = 'L' AND bs.is_copy_only = 0
          AND NOT (ISNULL(bs.name, N'') LIKE @namePattern AND ISNULL(bs.description, N'') LIKE @descPattern)
        ORDER BY bs.backup_set_id DESC;
        """;

    /// <summary>
    /// Snapshot reading and the decision are separate steps. Errors from the snapshot, such as a
    /// missing database, propagate before any rule runs.
    /// </summary>
    public async Task<BackupChainDecision> InspectAsync(
        DatabaseInfo database, BackupKind requested, CancellationToken cancellationToken = default) =>
        BackupChainRules.Decide(await ReadSnapshotAsync(database, cancellationToken).ConfigureAwait(false), requested);

    /// <summary>Reads the neutral chain snapshot: the same data <c>InspectAsync</c> decides on.</summary>
    public async Task<BackupChainSnapshot> ReadSnapshotAsync(
        DatabaseInfo database, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);
        // The context labels any failure inside RunAsync with the server and database name.
        var context = new SqlErrorContext(SqlOperation.Query, factory.Server, database.Name, null, null);
        // The lambda receives the connection from SqlExec.RunAsync, and the snapshot it builds is
        // the method's result.
        return await SqlExec.RunAsync(factory, context, async connection =>
        {
            using var command = SqlExec.Command(connection, SnapshotQuery, SqlExec.MetadataTimeoutSeconds);
            SqlExec.AddName(command, "@db", database.Name);
            // These are exact names such as "VelleTor FULL", compared with = in the query, so a
            // full whose name carries any other suffix is not taken as ours.
            SqlExec.AddName(command, "@fullName", BackupTag.Name(BackupKind.Full));
            SqlExec.AddName(command, "@logName", BackupTag.Name(BackupKind.Log));
            // Escaping keeps any [, % or _ in the prefix literal, so only the trailing % acts as a
            // wildcard.
            SqlExec.AddText(command, "@namePattern", EscapeLike("VelleTor ") + "%", 256);
            SqlExec.AddText(command, "@descPattern", EscapeLike("VelleTor run=") + "%", 512);
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // The reader is disposed when the lambda returns, after all five result sets have been
            // consumed.
            await using var readerScope = reader.ConfigureAwait(false);
            // An empty first result set means DB_ID(@db) found no database, because the WHERE
            // clause on a null @dbid matches nothing.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                throw new SdlException(
                    new LocalizedMessage("SQL-1008", [database.Name]),
                    $"Database '{database.Name}' not found in sys.databases.");
            // The id is read only to set IsMaster; database_id 1 is master, whose differentials
            // the rules always escalate to full.
            var databaseId = reader.GetInt32(0);
            // A null or unrecognised value maps to Simple, which makes the rules skip log backups.
            var recovery = BackupTag.ParseRecoveryModel(SqlExec.GetStringOrNull(reader, 1));
            // last_log_backup_lsn comes through a LEFT JOIN and can be null; null makes the rules
            // escalate a log request to full.
            var lastLogLsn = SqlExec.GetDecimalOrNull(reader, 2);
            // This is the differential_base_guid of file 1; null makes the rules escalate a
            // differential to full.
            var baseGuid = SqlExec.GetGuidOrNull(reader, 3);
            // These four reads must follow the order of the SELECTs in SnapshotQuery. Swapping
            // them would attach, for example, the foreign log to OurLastLog.
            var diffBase = await ReadEntryAsync(reader, cancellationToken).ConfigureAwait(false);
            var ourFull = await ReadEntryAsync(reader, cancellationToken).ConfigureAwait(false);
            var ourLog = await ReadEntryAsync(reader, cancellationToken).ConfigureAwait(false);
            var foreign = await ReadEntryAsync(reader, cancellationToken).ConfigureAwait(false);
            // The availability-group flag comes from the caller's DatabaseInfo, not from this
            // query.
            return new BackupChainSnapshot
            {
                DatabaseName = database.Name, IsMaster = databaseId == 1, RecoveryModel = recovery,
                LastLogBackupLsn = lastLogLsn, DifferentialBaseGuid = baseGuid, DifferentialBase = diffBase,
                OurLastFull = ourFull, OurLastLog = ourLog, LatestForeignLog = foreign,
                IsAvailabilityGroupSecondary = database.IsAvailabilityGroupSecondary,
            };
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private static async Task<BackupHistoryEntry?> ReadEntryAsync(
        System.Data.Common.DbDataReader reader, CancellationToken cancellationToken)
    {
        // A missing result set yields null rather than an exception.
        if (!await reader.NextResultAsync(cancellationToken).ConfigureAwait(false))
            return null;
        // Each lookup is TOP (1), so at most one row exists; an empty set means no matching
        // backup.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            return null;
        return ReadEntry(reader);
    }

    /// <summary>Maps one backupset row of the snapshot query to a BackupHistoryEntry; also convenient for tests.</summary>
    internal static BackupHistoryEntry? ReadEntry(System.Data.Common.DbDataReader reader)
    {
        // Column 2 is backupset.type. Types outside D/I/L yield null, so that slot in the snapshot
        // stays empty.
        var kind = BackupTag.FromMsdbType(SqlExec.GetStringOrNull(reader, 2));
        if (kind is null)
            return null; // other types (F/G/P/Q/W) — not a rule variable
        // Null LSNs become 0 and null dates become DateTime.MinValue. The rules compare Finish and
        // Start directly, so a MinValue never counts as later than a real date.
        return new BackupHistoryEntry(
            System.Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture),
            reader.GetGuid(1),
            kind.Value,
            SqlExec.GetStringOrNull(reader, 3),
            SqlExec.GetStringOrNull(reader, 4),
            SqlExec.GetDecimalOrNull(reader, 5) ?? 0m,
            SqlExec.GetDecimalOrNull(reader, 6) ?? 0m,
            reader.IsDBNull(7) ? DateTime.MinValue : reader.GetDateTime(7),
            reader.IsDBNull(8) ? DateTime.MinValue : reader.GetDateTime(8),
            SqlExec.GetBoolOrFalse(reader, 9));
    }

    /// <summary>
    /// [ must be replaced first, or the brackets added for % and _ would be escaped again. Example:
    /// "a_b%" becomes "a[_]b[%]".
    /// </summary>
    internal static string EscapeLike(string value) =>
        value.Replace("[", "[[]", StringComparison.Ordinal)
             .Replace("%", "[%]", StringComparison.Ordinal)
             .Replace("_", "[_]", StringComparison.Ordinal);
}
