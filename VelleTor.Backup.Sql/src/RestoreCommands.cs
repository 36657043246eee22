using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;

namespace VelleTor.Backup.Sql;

/// <summary>
/// T-SQL text for the restore path. The database name, every path and every logical name of a <c>MOVE</c> are parameters,
/// so nothing read from the backup file is pasted into the text.
/// </summary>
internal static class RestoreCommands
{
    /// <summary>The file list of a full-backup file — needed to know which logical name belongs to the data file and which to the log.</summary>
    public const string FileListOnly = "RESTORE FILELISTONLY FROM DISK = @path WITH CHECKSUM;";

    /// <summary>A physical-consistency check over the restored database only.</summary>
    public const string CheckDb = "DBCC CHECKDB (@db) WITH NO_INFOMSGS, ALL_ERRORMSGS;";

    /// <summary>Whether the connection's login holds <c>CONTROL SERVER</c>, and the login's name.</summary>
    public const string PrivilegeCheck = "SELECT ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, N'CONTROL SERVER'), 0), SUSER_SNAME();";

    /// <summary>
    /// Makes the connection's own login (<c>SUSER_SNAME()</c>) the owner of the freshly restored database. A no-op for a
    /// sysadmin caller.
    /// </summary>
    public const string TakeOwnership = "IF IS_SRVROLEMEMBER(N'sysadmin') = 1\r\n    RETURN;\r\n"
        + "DECLARE @sql nvarchar(max) = N'ALTER AUTHORIZATION ON DATABASE::' + QUOTENAME(@db) + N' TO ' + QUOTENAME(SUSER_SNAME()) + N';';\r\n"
        + "EXEC sys.sp_executesql @sql;";

    /// <summary>
    /// Drops a test database, but only when its name is the exact shape this tool creates. Returns <c>1</c> if something was dropped, <c>0</c> if there was nothing, and throws otherwise — so a stray name argument cannot reach an arbitrary database.
    /// Not filtered on owner: the name prefix is the guard.
    /// </summary>
    public const string DropTestDatabase = "IF @name COLLATE Latin1_General_BIN2 NOT LIKE N'VelleTor\\_Test\\_%' ESCAPE N'\\'\r\n" +
        "    THROW 50000, N'Refusing to drop a database that is not a VelleTor_Test_ database.', 1;\r\n" +
        "DECLARE @state int = (SELECT state FROM sys.databases WHERE name = @name);\r\n" +
        "IF @state IS NULL\r\nBEGIN\r\n    SELECT CAST(0 AS int);\r\n    RETURN;\r\nEND;\r\n" +
        "DECLARE @sql nvarchar(max);\r\n" +
        "IF @state = 0\r\nBEGIN\r\n" +
        "    SET @sql = N'ALTER DATABASE ' + QUOTENAME(@name) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;';\r\n" +
        "    EXEC sys.sp_executesql @sql;\r\nEND;\r\n" +
        "SET @sql = N'DROP DATABASE ' + QUOTENAME(@name) + N';';\r\n" +
        "EXEC sys.sp_executesql @sql;\r\nSELECT CAST(1 AS int);";

    /// <summary>Whether a restore is still in flight on the target database.</summary>
    public const string RestoreRunning = "SELECT COUNT(*)\r\nFROM sys.dm_exec_requests AS r\r\nWHERE r.command LIKE N'RESTORE%'\r\n  AND r.database_id = DB_ID(@name);";

    /// <summary>
    /// Leftover test databases on the target — <c>VelleTor_Test_*</c> databases owned by the connection's login. Reads
    /// <c>sys.databases</c>, so databases that are loading or recovering are listed as well.
    /// </summary>
    public const string Leftovers = "SELECT d.name\r\n" +
        "FROM sys.databases AS d\r\n" +
        "WHERE d.name COLLATE Latin1_General_BIN2 LIKE N'VelleTor\\_Test\\_%' ESCAPE N'\\'\r\n" +
        "  AND d.owner_sid = SUSER_SID()\r\n" +
        "ORDER BY d.name;";

    /// <summary>The configured data/log paths and those beside <c>master</c> — the fallback.</summary>
    public const string TargetFolders = "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(1024)),\r\n       CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(1024)),\r\n       (SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND file_id = 1),\r\n       (SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND file_id = 2);";

    /// <summary>Mount points and free space of every volume that holds a database file.</summary>
    public const string Volumes = "SELECT vs.volume_mount_point, vs.available_bytes, vs.total_bytes, mf.physical_name\r\nFROM sys.master_files AS mf\r\nCROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) AS vs;";

    /// <summary>
    /// The <c>RESTORE</c> text: only a full restore carries <c>MOVE</c> clauses.
    /// </summary>
    /// <remarks>
    /// <c>CHECKSUM</c> verifies page checksums during restore; <c>STATS = 10</c> reports progress in deciles.
    /// </remarks>
    public static string Restore(BackupKind kind, int moveCount, bool recover)
    {
        // A log backup needs RESTORE LOG; full and differential backups both go through RESTORE
        // DATABASE.
        var sb = new StringBuilder(kind == BackupKind.Log ? "RESTORE LOG" : "RESTORE DATABASE");
        sb.Append(" @db FROM DISK = @path WITH ");
        // Only a full restore places files, so MOVE clauses are emitted only for it; a
        // differential or log restore reuses the files the full restore already placed.
        if (kind == BackupKind.Full)
        {
            for (var i = 0; i < moveCount; i++)
            {
                // Each MOVE names parameters @l{i} and @p{i}, so the count here must equal the
                // number of pairs AddMoves binds, or the command fails on an undeclared variable.
                sb.Append(CultureInfo.InvariantCulture, $"MOVE @l{i} TO @p{i}, ");
            }
        }
        // NORECOVERY leaves the database restoring so a later differential or log backup can still
        // be applied; only the last step of a chain should pass recover as true.
        sb.Append("CHECKSUM, ").Append(recover ? "RECOVERY" : "NORECOVERY").Append(", STATS = 10;");
        return sb.ToString();
    }

    /// <summary>Binds one logical-name/target-path pair per restored file, numbered the same way <c>@l0…</c>/<c>@p0…</c> are used above.</summary>
    public static void AddMoves(Microsoft.Data.SqlClient.SqlCommand command, IReadOnlyList<RestoreMove> moves)
    {
        // Indexes run from zero in list order to match the numbering Restore emits for the same
        // count.
        for (var i = 0; i < moves.Count; i++)
        {
            var move = moves[i];
            // The logical name is bound as a name parameter and the path as text of up to 4000
            // characters, so neither value from the backup is pasted into the SQL.
            SqlExec.AddName(command, string.Create(CultureInfo.InvariantCulture, $"@l{i}"), move.LogicalName);
            SqlExec.AddText(command, string.Create(CultureInfo.InvariantCulture, $"@p{i}"), move.TargetPath, 4000);
        }
    }
}
