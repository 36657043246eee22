// Stand-in for SQL Server, for tests and local runs only: the statements VelleTor sends, answered from the catalog.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Recognises the statement shapes of VelleTor (009 backup/restore/catalog, 008 jobs, 001 health scan) on the
/// normalised text and answers them from <see cref="Catalog"/>; plain statements on user databases go to SQLite.
/// Anything else fails with an error that quotes the statement.
/// </summary>
internal sealed partial class Engine
{
    private readonly object _gate = new();
    private readonly string _folder;
    private readonly string _login;

    public Catalog Catalog { get; }
    public string ServerName { get; } = Environment.MachineName;
    public const string ProductVersion = "16.0.4135.4";
    public const string Edition = "Developer Edition (64-bit)";
    private readonly DateTime _started = DateTime.Now;
    private readonly Dictionary<(string Text, int Db), (long Count, long Micros)> _queryStats = [];

    public Engine(string folder, string login)
    {
        _folder = folder;
        _login = login;
        Catalog = new Catalog(folder, login);
    }

    public DatabaseEntry? Find(string name) { lock (_gate) return Catalog.Find(name); }

    private static string Norm(string text) => Regex.Replace(text, @"\s+", " ").Trim().ToUpperInvariant();

    public void Execute(Session session, string text, Dictionary<string, object?> p, Output output)
    {
        // Every call holds the one lock for the whole run, so statements from all sessions execute
        // strictly one after another, whereas SQL Server runs statements of different sessions
        // concurrently.
        lock (_gate)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try { Run(session, text, p, output); }
            finally
            {
                // SQL Server's total_worker_time counts CPU microseconds per statement. Here each
                // whole batch text instead adds its elapsed wall-clock time, measured while
                // holding the lock. Failed runs are counted too, and an unknown current database
                // is filed under dbid 1.
                var key = (text, Catalog.Find(session.Database)?.Id ?? 1);
                var (count, micros) = _queryStats.GetValueOrDefault(key);
                _queryStats[key] = (count + 1, micros + (long)watch.Elapsed.TotalMicroseconds);
            }
        }
    }

    private void Run(Session session, string text, Dictionary<string, object?> p, Output output)
    {
        var n = Norm(text);
        if (n.Contains("EXEC @PROC @STMT")) RowCountsOuter(session, p, output);
        else if (n.Contains("SYS.DATABASE_RECOVERY_STATUS")) ChainSnapshot(p, output);
        else if (n.Contains("N'DROP DATABASE ' + QUOTENAME(@NAME)")) DropBatch(p, output);
        else if (n.Contains("ALTER AUTHORIZATION ON DATABASE::")) TakeOwnership();
        else
            foreach (var statement in Split(text))
                Statement(session, statement, p, output);
    }

    /// <summary>Splits a batch at semicolons outside quotes and brackets.</summary>
    private static IEnumerable<string> Split(string text)
    {
        var start = 0;
        char? quote = null;
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length)
            {
                var c = text[i];
                if (quote is not null) { if (c == quote) quote = null; continue; }
                if (c is '\'' ) { quote = '\''; continue; }
                if (c is '[') { quote = ']'; continue; }
                if (c != ';') continue;
            }
            var part = text[start..i].Trim();
            if (part.Length > 0) yield return part;
            start = i + 1;
        }
    }

    private static string Text(Dictionary<string, object?> p, string name)
        => p.TryGetValue(name, out var v) && v is not null ? Convert.ToString(v, CultureInfo.InvariantCulture)! : "";

    /// <summary>A value in a statement: @parameter, N'literal', [name] or a bare word.</summary>
    private static string Value(string token, Dictionary<string, object?> p)
    {
        token = token.Trim();
        if (token.StartsWith('@')) return Text(p, token);
        if (token.StartsWith("N'", StringComparison.OrdinalIgnoreCase)) token = token[1..];
        if (token.StartsWith('\'') && token.EndsWith('\'') && token.Length >= 2) return token[1..^1].Replace("''", "'");
        if (token.StartsWith('[') && token.EndsWith(']')) return token[1..^1].Replace("]]", "]");
        return token;
    }

    private static SqlFailure Unknown(string statement) => new((102, 15,
        "The SQL Server stand-in does not know this statement: " + (statement.Length > 300 ? statement[..300] + "…" : statement)));

    private void Statement(Session session, string statement, Dictionary<string, object?> p, Output output)
    {
        var n = Norm(statement);
        Match m;
        // SET statements are accepted and dropped without effect, while SQL Server applies the
        // session option each one names.
        if (n.StartsWith("SET ")) return;
        if ((m = BackupPattern().Match(statement)).Success) { Backup(m, p, output); return; }
        if ((m = RestorePattern().Match(statement)).Success) { Restore(session, m, p, output); return; }
        if ((m = CheckDbPattern().Match(statement)).Success) { CheckDb(Value(m.Groups[1].Value, p), output); return; }
        if ((m = CreateDbPattern().Match(statement)).Success) { CreateDatabase(Value(m.Groups[1].Value, p)); return; }
        if ((m = RecoveryPattern().Match(statement)).Success)
        {
            var db = Online(Value(m.Groups[1].Value, p));
            db.RecoveryModel = m.Groups[2].Value.ToUpperInvariant();
            if (db.RecoveryModel == "SIMPLE") db.LastLogBackupLsn = null;
            Catalog.Save(db);
            return;
        }
        if ((m = DropDbPattern().Match(statement)).Success) { Drop(Value(m.Groups[1].Value, p)); return; }
        // SET SINGLE_USER is accepted but changes nothing, and DatabaseList keeps reporting
        // MULTI_USER. SQL Server, by contrast, restricts the database to one connection.
        if (n.StartsWith("ALTER DATABASE ") && n.Contains(" SET SINGLE_USER")) return;
        if ((m = UsePattern().Match(statement)).Success)
        {
            var db = Online(Value(m.Groups[1].Value, p));
            output.DatabaseChanged(session.Database, db.Name);
            session.Database = db.Name;
            return;
        }

        if (n == "DBCC SQLPERF(LOGSPACE)") { output.Result(LogSpace()); return; }
        if (n.StartsWith("SELECT"))
        {
            if (n.Contains("GETUTCDATE()") && n.Contains("SERVERPROPERTY('PRODUCTVERSION')"))
            {
                output.Result(new ResultSet(new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar),
                        new Column("", SqlType.Int), new Column("", SqlType.DateTime), new Column("", SqlType.DateTime), new Column("", SqlType.DateTime))
                    .Add(ServerName, ProductVersion, Edition, 3, DateTime.Now, DateTime.UtcNow, _started));
                return;
            }
            if (n.Contains("D.PAGE_VERIFY_OPTION_DESC")) { output.Result(AnalysisDatabases()); return; }
            if (n.Contains("FROM SYS.MASTER_FILES AS MF") && n.Contains("MF.GROWTH")) { output.Result(MasterFiles()); return; }
            if (n.Contains("FROM SYS.CONFIGURATIONS") && n.Contains("MAX SERVER MEMORY (MB)"))
            {
                // The stand-in sets no memory cap: SQL Server's default value.
                output.Result(new ResultSet(new Column("", SqlType.BigInt)).Add(2147483647L));
                return;
            }
            if (n.Contains("BS.BACKUP_SET_ID IN (SELECT MAX(BACKUP_SET_ID) FROM MSDB.DBO.BACKUPSET GROUP BY DATABASE_NAME, TYPE)"))
            {
                var set = new ResultSet(new Column("database_name", SqlType.NVarChar), new Column("type", SqlType.NVarChar),
                    new Column("backup_finish_date", SqlType.DateTime), new Column("has_backup_checksums", SqlType.Bit), new Column("physical_device_name", SqlType.NVarChar));
                foreach (var row in Catalog.BackupSets().GroupBy(r => (r.DatabaseName.ToUpperInvariant(), r.Type)).Select(g => g.First()))
                    set.Add(row.DatabaseName, row.Type, row.Finish, row.HasChecksums, row.Device);
                output.Result(set);
                return;
            }
            if (n.Contains("FROM SYS.DM_EXEC_QUERY_STATS")) { output.Result(QueryStats(p)); return; }
            if (n.Contains("SYS.DM_DB_INDEX_PHYSICAL_STATS")) { output.Result(IndexStats(session, p)); return; }
            if (n.Contains("SERVERPROPERTY('MACHINENAME')")) { output.Result(Properties()); return; }
            if (n.Contains("FROM SYS.DM_OS_HOST_INFO"))
            {
                output.Result(new ResultSet(new Column("host_platform", SqlType.NVarChar)).Add(OperatingSystem.IsWindows() ? "Windows" : "Linux"));
                return;
            }
            if (n.Contains("FROM SYS.DM_SERVER_SERVICES")) { output.Result(Services(Text(p, "@pattern"))); return; }
            if (n.Contains("FROM SYS.DATABASES AS D LEFT JOIN")) { output.Result(DatabaseList()); return; }
            if (n.Contains("FN_HADR_BACKUP_IS_PREFERRED_REPLICA") || n.Contains("SYS.DM_HADR_DATABASE_REPLICA_STATES"))
            {
                // No database of the stand-in is an availability-group replica.
                output.Result(new ResultSet(new Column("", SqlType.NVarChar), new Column("", SqlType.Int)));
                return;
            }
            if (n.Contains("BS.DATABASE_NAME = @DB AND BS.DESCRIPTION = @DESC")) { output.Result(BackupSetByDescription(p)); return; }
            if (n.Contains("FILEPROPERTY(")) { output.Result(FileSpace(session)); return; }
            if (n.Contains("FROM SYS.DM_DB_FILE_SPACE_USAGE"))
            {
                // Changed extents are not tracked: every used page counts as changed.
                output.Result(new ResultSet(new Column("", SqlType.BigInt)).Add(Pages(Online(session.Database).DataBytes)));
                return;
            }
            if (n.Contains("SERVERPROPERTY('INSTANCEDEFAULTDATAPATH')")) { output.Result(TargetFolders()); return; }
            if (n.Contains("SYS.DM_OS_VOLUME_STATS")) { output.Result(Volumes()); return; }
            if (n.Contains("IS_SRVROLEMEMBER('SYSADMIN')")) { output.Result(ServerPermissions(n)); return; }
            if (n.Contains("HAS_PERMS_BY_NAME(D.NAME, 'DATABASE', 'BACKUP DATABASE')")) { output.Result(DatabasePermissions()); return; }
            // CONTROL SERVER, and VIEW DEFINITION just below, are answered as held with a fixed 1
            // for any login. SQL Server evaluates the caller's actual rights.
            if (n.Contains("HAS_PERMS_BY_NAME(NULL, NULL, N'CONTROL SERVER'), 0), SUSER_SNAME()"))
            {
                output.Result(new ResultSet(new Column("", SqlType.Int), new Column("", SqlType.NVarChar)).Add(1, _login));
                return;
            }
            if (n.Contains("HAS_PERMS_BY_NAME(DB_NAME(), N'DATABASE', N'VIEW DEFINITION')"))
            {
                output.Result(new ResultSet(new Column("", SqlType.Int)).Add(1));
                return;
            }
            if (n.Contains("FROM SYS.TABLES AS T") && n.Contains("SYS.PARTITIONS")) { output.Result(RowCounts(session.Database)); return; }
            if (n.Contains("FROM SYS.DM_EXEC_REQUESTS"))
            {
                // Statements run one at a time here, so no RESTORE runs while this is asked.
                output.Result(new ResultSet(new Column("", SqlType.Int)).Add(0));
                return;
            }
            if (n.Contains("LIKE N'VELLETOR\\_TEST\\_%' ESCAPE N'\\'") && n.Contains("OWNER_SID = SUSER_SID()"))
            {
                var set = new ResultSet(new Column("name", SqlType.NVarChar));
                foreach (var db in Catalog.Databases.Where(d => Catalog.Like(d.Name, @"VelleTor\_Test\_%", '\\', true) && d.Owner == _login)
                             .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                    set.Add(db.Name);
                output.Result(set);
                return;
            }
        }
        PassThrough(session, statement, n, output);
    }

    // ── plain statements on a user database ─────────────────────────────────────────────────

    private void PassThrough(Session session, string statement, string n, Output output)
    {
        var db = Catalog.Find(session.Database);
        if (db is null || db.IsSystem || n.Contains("SYS.") || n.Contains("MSDB.") || n.Contains("@@") || n.Contains("SERVERPROPERTY")
            || !Regex.IsMatch(n, @"^(SELECT|INSERT|UPDATE|DELETE|CREATE TABLE|CREATE INDEX|DROP TABLE)\b"))
            throw Unknown(statement);
        if (db.State != "ONLINE") throw Unavailable(db);
        using var connection = Catalog.Open(db.DataPath);
        using var command = connection.CreateCommand();
        // The text runs as SQLite SQL once dbo. and sys. prefixes are stripped, so T-SQL-only
        // syntax such as TOP fails here although SQL Server accepts it.
        command.CommandText = Regex.Replace(statement, @"\b(dbo|sys)\.", "", RegexOptions.IgnoreCase);
        try
        {
            if (!n.StartsWith("SELECT")) { command.ExecuteNonQuery(); return; }
            using var reader = command.ExecuteReader();
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            var columns = Enumerable.Range(0, reader.FieldCount).Select(i =>
            {
                var sample = rows.Select(r => r[i]).FirstOrDefault(v => v is not null);
                return new Column(reader.GetName(i), sample switch
                {
                    long => rows.All(r => r[i] is null or >= (long)int.MinValue and <= (long)int.MaxValue) ? SqlType.Int : SqlType.BigInt,
                    double => SqlType.Float,
                    byte[] => SqlType.VarBinary,
                    _ => SqlType.NVarChar,
                });
            }).ToArray();
            var set = new ResultSet(columns);
            set.Rows.AddRange(rows);
            output.Result(set);
        }
        catch (SqliteException e)
        {
            // Every SQLite error, whatever its cause, is reported as error 208, which in SQL
            // Server means only an invalid object name.
            throw new SqlFailure((208, 16, "SQLite: " + e.Message));
        }
    }

    // ── health scan (001) ────────────────────────────────────────────────────────────────────

    private ResultSet AnalysisDatabases()
    {
        var set = new ResultSet(new Column("database_id", SqlType.Int), new Column("name", SqlType.NVarChar), new Column("state_desc", SqlType.NVarChar),
            new Column("recovery_model_desc", SqlType.NVarChar), new Column("page_verify_option_desc", SqlType.NVarChar),
            new Column("is_auto_shrink_on", SqlType.Bit), new Column("is_auto_close_on", SqlType.Bit), new Column("", SqlType.DateTime));
        foreach (var db in Catalog.Databases.Where(d => d.Id != 2).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            set.Add(db.Id, db.Name, db.State, db.RecoveryModel, "CHECKSUM", false, false, db.LastGoodCheckDb ?? new DateTime(1900, 1, 1));
        return set;
    }

    private ResultSet MasterFiles()
    {
        // Files grow by SQL Server's default of 64 MB.
        var set = new ResultSet(new Column("database_id", SqlType.Int), new Column("type", SqlType.Int), new Column("size", SqlType.Int),
            new Column("growth", SqlType.Int), new Column("is_percent_growth", SqlType.Bit), new Column("physical_name", SqlType.NVarChar));
        foreach (var db in Catalog.Databases)
        {
            set.Add(db.Id, 0, Pages(db.DataBytes), 8192, false, db.DataPath);
            set.Add(db.Id, 1, Pages(db.LogBytes), 8192, false, db.LogPath);
        }
        return set;
    }

    private ResultSet LogSpace()
    {
        var set = new ResultSet(new Column("Database Name", SqlType.NVarChar), new Column("Log Size (MB)", SqlType.Float),
            new Column("Log Space Used (%)", SqlType.Float), new Column("Status", SqlType.Int));
        foreach (var db in Catalog.Databases.Where(d => d.State == "ONLINE"))
            set.Add(db.Name, db.LogBytes / 1048576.0, 0.0, 0);
        return set;
    }

    /// <summary>The statements this stand-in has run, with their counts and time.</summary>
    private ResultSet QueryStats(Dictionary<string, object?> p)
    {
        var top = p.TryGetValue("@top", out var t) && t is not null ? Convert.ToInt32(t, CultureInfo.InvariantCulture) : int.MaxValue;
        var set = new ResultSet(new Column("execution_count", SqlType.BigInt), new Column("total_worker_time", SqlType.BigInt),
            new Column("dbid", SqlType.Int), new Column("text", SqlType.NVarChar), new Column("statement_start_offset", SqlType.Int),
            new Column("statement_end_offset", SqlType.Int));
        foreach (var (key, value) in _queryStats.OrderByDescending(q => q.Value.Micros).Take(top))
            set.Add(value.Count, value.Micros, key.Db, key.Text, 0, -1);
        return set;
    }

    /// <summary>Indexes of the current database with their page counts (SQLite's dbstat); SQLite keeps no fragmentation figure.</summary>
    private ResultSet IndexStats(Session session, Dictionary<string, object?> p)
    {
        var min = p.TryGetValue("@minPages", out var m) && m is not null ? Convert.ToInt64(m, CultureInfo.InvariantCulture) : 0;
        var set = new ResultSet(new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar), new Column("name", SqlType.NVarChar),
            new Column("page_count", SqlType.BigInt), new Column("avg_fragmentation_in_percent", SqlType.Float));
        var db = Online(session.Database);
        if (db.IsSystem) return set;
        using var connection = Catalog.Open(db.DataPath);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT m.tbl_name, m.name, COUNT(*) FROM dbstat AS s JOIN sqlite_master AS m ON m.name = s.name
            WHERE m.type = 'index' GROUP BY m.tbl_name, m.name
            """;
        try
        {
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (reader.GetInt64(2) >= min) set.Add("dbo", reader.GetString(0), reader.GetString(1), reader.GetInt64(2), 0.0);
        }
        catch (SqliteException) { /* no dbstat in this SQLite build: no index figures */ }
        return set;
    }

    // ── server, databases, permissions ──────────────────────────────────────────────────────

    private ResultSet Properties()
    {
        var set = new ResultSet(
            new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar),
            new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar),
            new Column("", SqlType.Int), new Column("", SqlType.Int), new Column("", SqlType.Int), new Column("", SqlType.NVarChar));
        return set.Add(ServerName, ServerName, null, ProductVersion, "RTM", Edition, 3, 0, 1, ServerName);
    }

    private ResultSet Services(string pattern)
    {
        var set = new ResultSet(new Column("service_account", SqlType.NVarChar));
        // Only one service row exists, with the current operating-system user as its account. SQL
        // Server also lists its other installed services, such as SQL Server Agent.
        foreach (var (service, account) in new[] { ("SQL Server (MSSQLSERVER)", Environment.UserName) })
            if (Catalog.Like(service, pattern)) set.Add(account);
        return set;
    }

    private static long Pages(long bytes) => (bytes + 8191) / 8192;

    private ResultSet DatabaseList()
    {
        var set = new ResultSet(
            new Column("database_id", SqlType.Int), new Column("name", SqlType.NVarChar), new Column("state_desc", SqlType.NVarChar),
            new Column("recovery_model_desc", SqlType.NVarChar), new Column("is_read_only", SqlType.Bit), new Column("is_in_standby", SqlType.Bit),
            new Column("user_access_desc", SqlType.NVarChar), new Column("", SqlType.Int), new Column("", SqlType.Int),
            new Column("", SqlType.BigInt), new Column("", SqlType.BigInt));
        foreach (var db in Catalog.Databases.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            set.Add(db.Id, db.Name, db.State, db.RecoveryModel, false, false, "MULTI_USER", 0, 0, Pages(db.DataBytes) * 8192, Pages(db.LogBytes) * 8192);
        return set;
    }

    private ResultSet ServerPermissions(string n)
    {
        // The one login of the stand-in is sysadmin: every server permission is held.
        var count = Regex.Matches(n, "HAS_PERMS_BY_NAME|IS_SRVROLEMEMBER").Count;
        var columns = new List<Column> { new("", SqlType.NVarChar) };
        columns.AddRange(Enumerable.Range(0, count).Select(_ => new Column("", SqlType.Int)));
        var row = new List<object?> { _login };
        row.AddRange(Enumerable.Repeat<object?>(1, count));
        return new ResultSet(columns.ToArray()).Add(row.ToArray());
    }

    private ResultSet DatabasePermissions()
    {
        var set = new ResultSet(new Column("name", SqlType.NVarChar), new Column("state_desc", SqlType.NVarChar),
            new Column("recovery_model_desc", SqlType.NVarChar), new Column("", SqlType.Int), new Column("", SqlType.Int), new Column("", SqlType.Int));
        foreach (var db in Catalog.Databases.Where(d => d.Id != 2))
        {
            object? held = db.State == "ONLINE" ? 1 : null;
            set.Add(db.Name, db.State, db.RecoveryModel, held, held, held);
        }
        return set;
    }

    private ResultSet TargetFolders()
    {
        var master = Catalog.Find("master")!;
        var folder = _folder.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        return new ResultSet(new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar), new Column("", SqlType.NVarChar))
            .Add(folder, folder, master.DataPath, master.LogPath);
    }

    private ResultSet Volumes()
    {
        var set = new ResultSet(new Column("volume_mount_point", SqlType.NVarChar), new Column("available_bytes", SqlType.BigInt),
            new Column("total_bytes", SqlType.BigInt), new Column("physical_name", SqlType.NVarChar));
        var drives = DriveInfo.GetDrives().Where(d => { try { return d.IsReady && d.TotalSize > 0; } catch { return false; } }).ToList();
        foreach (var path in Catalog.Databases.SelectMany(d => new[] { d.DataPath, d.LogPath }))
        {
            var drive = drives.Where(d => Path.GetFullPath(path).StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                .MaxBy(d => d.RootDirectory.FullName.Length);
            if (drive is not null) set.Add(drive.RootDirectory.FullName, drive.AvailableFreeSpace, drive.TotalSize, path);
        }
        return set;
    }

    private ResultSet FileSpace(Session session)
    {
        var db = Online(session.Database);
        return new ResultSet(new Column("", SqlType.BigInt), new Column("", SqlType.BigInt), new Column("", SqlType.BigInt), new Column("", SqlType.Int))
            .Add(Pages(db.DataBytes), Pages(db.LogBytes), 0L, 1);
    }

    private ResultSet RowCounts(string database)
    {
        var db = Online(database);
        var set = new ResultSet(new Column("name", SqlType.NVarChar), new Column("name", SqlType.NVarChar), new Column("", SqlType.BigInt));
        if (db.IsSystem) return set; // their tables are the stand-in's own (is_ms_shipped)
        using var connection = Catalog.Open(db.DataPath);
        var tables = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'";
            using var reader = command.ExecuteReader();
            while (reader.Read()) tables.Add(reader.GetString(0));
        }
        var counts = tables.Select(t =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT COUNT(*) FROM \"{t.Replace("\"", "\"\"")}\"";
            var dot = t.IndexOf('.');
            return (Schema: dot > 0 ? t[..dot] : "dbo", Table: dot > 0 ? t[(dot + 1)..] : t, Rows: (long)command.ExecuteScalar()!);
        });
        foreach (var c in counts.OrderBy(c => c.Schema, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Table, StringComparer.OrdinalIgnoreCase))
            set.Add(c.Schema, c.Table, c.Rows);
        return set;
    }

    /// <summary>DECLARE @proc = QUOTENAME(@db) + N'.sys.sp_executesql'; EXEC @proc @stmt; — the inner batch runs in @db.</summary>
    private void RowCountsOuter(Session session, Dictionary<string, object?> p, Output output)
    {
        var name = Text(p, "@db");
        var db = Catalog.Find(name) ?? throw new SqlFailure((2812, 16, $"Could not find stored procedure '[{name}].sys.sp_executesql'."));
        if (db.State != "ONLINE") throw Unavailable(db);
        var saved = session.Database;
        session.Database = db.Name;
        try
        {
            foreach (var statement in Split(Text(p, "@stmt"))) Statement(session, statement, p, output);
        }
        finally { session.Database = saved; }
    }

    private DatabaseEntry Online(string name)
    {
        var db = Catalog.Find(name) ?? throw Missing(name);
        return db.State == "ONLINE" ? db : throw Unavailable(db);
    }

    private static SqlFailure Missing(string name)
        => new((911, 16, $"Database '{name}' does not exist. Make sure that the name is entered correctly."));

    private static SqlFailure Unavailable(DatabaseEntry db)
        => new((927, 14, $"Database '{db.Name}' cannot be opened. It is in the middle of a restore."));

    // ── backup history ───────────────────────────────────────────────────────────────────────

    private static readonly Column[] HistoryColumns =
    [
        new("backup_set_id", SqlType.Int), new("backup_set_uuid", SqlType.Guid), new("type", SqlType.NVarChar), new("name", SqlType.NVarChar),
        new("description", SqlType.NVarChar), new("first_lsn", SqlType.Decimal), new("last_lsn", SqlType.Decimal),
        new("backup_start_date", SqlType.DateTime), new("backup_finish_date", SqlType.DateTime), new("is_copy_only", SqlType.Bit),
    ];

    private static ResultSet History(BackupSetRow? row)
    {
        var set = new ResultSet(HistoryColumns);
        if (row is not null)
            set.Add(row.Id, row.Uuid, row.Type, row.Name, row.Description, row.FirstLsn, row.LastLsn, row.Start, row.Finish, row.IsCopyOnly);
        return set;
    }

    /// <summary>BackupChainInspector's batch: recovery state and differential base, then four TOP (1) backupset rows.</summary>
    private void ChainSnapshot(Dictionary<string, object?> p, Output output)
    {
        var db = Catalog.Find(Text(p, "@db"));
        var first = new ResultSet(new Column("database_id", SqlType.Int), new Column("recovery_model_desc", SqlType.NVarChar),
            new Column("last_log_backup_lsn", SqlType.Decimal), new Column("", SqlType.Guid));
        if (db is not null) first.Add(db.Id, db.RecoveryModel, db.LastLogBackupLsn, db.DifferentialBase);
        output.Result(first);
        var rows = db is null ? [] : Catalog.BackupSets();
        string namePattern = Text(p, "@namePattern"), descPattern = Text(p, "@descPattern");
        output.Result(History(db?.DifferentialBase is { } b ? rows.FirstOrDefault(r => r.Uuid == b) : null));
        var own = rows.Where(r => r.DatabaseGuid == db!.DatabaseGuid && !r.IsCopyOnly).ToList();
        output.Result(History(own.FirstOrDefault(r => r.Type == "D" && string.Equals(r.Name, Text(p, "@fullName"), StringComparison.OrdinalIgnoreCase)
                                                     && Catalog.Like(r.Description, descPattern))));
        output.Result(History(own.FirstOrDefault(r => r.Type == "L" && string.Equals(r.Name, Text(p, "@logName"), StringComparison.OrdinalIgnoreCase)
                                                     && Catalog.Like(r.Description, descPattern))));
        output.Result(History(own.FirstOrDefault(r => r.Type == "L"
                                                     && !(Catalog.Like(r.Name ?? "", namePattern) && Catalog.Like(r.Description ?? "", descPattern)))));
    }

    private ResultSet BackupSetByDescription(Dictionary<string, object?> p)
    {
        var set = new ResultSet(new Column("backup_set_uuid", SqlType.Guid), new Column("type", SqlType.NVarChar),
            new Column("first_lsn", SqlType.Decimal), new Column("last_lsn", SqlType.Decimal), new Column("checkpoint_lsn", SqlType.Decimal),
            new Column("database_backup_lsn", SqlType.Decimal), new Column("differential_base_guid", SqlType.Guid),
            new Column("backup_size", SqlType.Decimal), new Column("compressed_backup_size", SqlType.Decimal),
            new Column("backup_start_date", SqlType.DateTime), new Column("backup_finish_date", SqlType.DateTime),
            new Column("has_backup_checksums", SqlType.Bit), new Column("is_copy_only", SqlType.Bit));
        var row = Catalog.BackupSets().FirstOrDefault(r => string.Equals(r.DatabaseName, Text(p, "@db"), StringComparison.OrdinalIgnoreCase)
                                                          && string.Equals(r.Description, Text(p, "@desc"), StringComparison.OrdinalIgnoreCase));
        if (row is not null)
            set.Add(row.Uuid, row.Type, row.FirstLsn, row.LastLsn, row.CheckpointLsn, row.DatabaseBackupLsn, row.DifferentialBaseGuid,
                row.BackupSize, row.CompressedBackupSize, row.Start, row.Finish, row.HasChecksums, row.IsCopyOnly);
        return set;
    }

    // ── BACKUP ───────────────────────────────────────────────────────────────────────────────

    [GeneratedRegex(@"^BACKUP\s+(DATABASE|LOG)\s+(\S+)\s+TO\s+DISK\s*=\s*(@\w+|N?'(?:[^']|'')*')\s*(?:WITH\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex BackupPattern();

    /// <summary>WITH options: name → value (null for flags).</summary>
    private static Dictionary<string, string?> Options(string with, Dictionary<string, object?> p)
    {
        var options = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        const string value = @"(@\w+|N?'(?:[^']|'')*'|\d+)";
        foreach (Match o in Regex.Matches(with, $@"(\w+)(?:\s*=\s*{value}|\s+{value}\s+TO\s+{value})?", RegexOptions.IgnoreCase))
        {
            var key = o.Groups[1].Value.ToUpperInvariant();
            if (key == "MOVE")
                options["MOVE:" + Value(o.Groups[3].Value, p)] = Value(o.Groups[4].Value, p);
            else
                options[key] = o.Groups[2].Success ? Value(o.Groups[2].Value, p) : null;
        }
        return options;
    }

    private static void Progress(Output output, int stats)
    {
        for (var percent = stats; percent <= 100; percent += stats)
        {
            output.CheckCancel();
            output.Info(3211, $"{percent} percent processed.");
        }
    }

    private static byte[] Image(DatabaseEntry db, string terminating)
    {
        var temp = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var source = Catalog.Open(db.DataPath))
            using (var copy = Catalog.Open(temp))
                source.BackupDatabase(copy);
            return File.ReadAllBytes(temp);
        }
        catch (SqliteException e)
        {
            throw new SqlFailure((3043, 16, $"BACKUP '{db.Name}' detected an error on page (1:1) in file '{db.DataPath}'. ({e.Message})"), (3013, 16, terminating));
        }
        finally { File.Delete(temp); }
    }

    private void Backup(Match m, Dictionary<string, object?> p, Output output)
    {
        var log = m.Groups[1].Value.Equals("LOG", StringComparison.OrdinalIgnoreCase);
        var name = Value(m.Groups[2].Value, p);
        var path = Value(m.Groups[3].Value, p);
        var options = Options(m.Groups[4].Value, p);
        var differential = options.ContainsKey("DIFFERENTIAL");
        var copyOnly = options.ContainsKey("COPY_ONLY");
        var terminating = log ? "BACKUP LOG is terminating abnormally." : "BACKUP DATABASE is terminating abnormally.";
        SqlFailure Fail(int number, string text) => new((number, 16, text), (3013, 16, terminating));

        var db = Catalog.Find(name) ?? throw Fail(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        if (db.State != "ONLINE") throw Fail(927, $"Database '{db.Name}' cannot be opened. It is in the middle of a restore.");
        if (db.Id == 2) throw Fail(3147, "Backup and restore operations are not allowed on database tempdb.");
        if (log && db.RecoveryModel == "SIMPLE")
            throw Fail(4208, "The statement BACKUP LOG is not allowed while the recovery model is SIMPLE. Use BACKUP DATABASE or change the recovery model using ALTER DATABASE.");
        if (log && db.LastLogBackupLsn is null)
            throw Fail(4214, "BACKUP LOG cannot be performed because there is no current database backup.");
        if (differential && db.Id == 1)
            throw Fail(3024, "You can only perform a full backup of the master database. Use BACKUP DATABASE to back up the entire master database.");
        if (differential && db.DifferentialBase is null)
            throw Fail(3035, $"Cannot perform a differential backup for database \"{db.Name}\", because a current database backup does not exist. Perform a full database backup by reissuing BACKUP DATABASE, omitting the WITH DIFFERENTIAL option.");
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (folder is null || !Directory.Exists(folder))
            throw Fail(3201, $"Cannot open backup device '{path}'. Operating system error 3(The system cannot find the path specified.).");

        var start = DateTime.Now;
        var image = Image(db, terminating);
        var type = log ? "L" : differential ? "I" : "D";
        long first, last, checkpoint;
        var history = Catalog.BackupSets();
        if (log)
        {
            first = db.LastLogBackupLsn!.Value;
            // LSNs advance by a fixed 100,000 per step regardless of the work done, whereas SQL
            // Server's follow the actual log. For example, a full backup taken at Lsn 0 gets first
            // and checkpoint 100,000 and last 200,000, and a following log backup spans 200,000 to
            // 300,000.
            last = db.Lsn += 100_000;
            checkpoint = history.FirstOrDefault(r => r.DatabaseGuid == db.DatabaseGuid && r.Type != "L")?.CheckpointLsn ?? first;
        }
        else
        {
            first = db.Lsn += 100_000;
            checkpoint = first;
            last = db.Lsn += 100_000;
        }
        var baseFull = history.FirstOrDefault(r => r.Uuid == db.DifferentialBase);
        var header = new BackupHeader(db.Name, db.DatabaseGuid, type, Guid.NewGuid(), options.GetValueOrDefault("NAME"),
            options.GetValueOrDefault("DESCRIPTION"), first, last, checkpoint, baseFull?.CheckpointLsn ?? 0,
            differential ? db.DifferentialBase : null, db.RecoveryModel, options.ContainsKey("COMPRESSION"), options.ContainsKey("CHECKSUM"),
            start, DateTime.Now,
            [new BackupFileEntry(db.LogicalData, db.DataPath, "D", image.Length), new BackupFileEntry(db.LogicalLog, db.LogPath, "L", db.LogBytes)]);
        long written;
        try { written = BackupFile.Write(path, header, image); }
        catch (UnauthorizedAccessException) { throw Fail(3201, $"Cannot open backup device '{path}'. Operating system error 5(Access is denied.)."); }
        catch (IOException e) { throw Fail(3202, $"Write on '{path}' failed: {e.HResult & 0xFFFF}({e.Message})"); }

        // All progress messages are emitted in one burst after the file is already written, while
        // SQL Server reports them as the backup proceeds. Without a positive STATS value, a single
        // 100 percent message appears.
        Progress(output, options.TryGetValue("STATS", out var stats) && int.TryParse(stats, out var s) && s > 0 ? s : 100);
        var pages = Pages(image.Length);
        // Only the data file gets a "Processed … pages" message; SQL Server also prints one for
        // the log file.
        output.Info(4035, $"Processed {pages} pages for database '{db.Name}', file '{db.LogicalData}' on file 1.");
        var seconds = Math.Max(0.001, (DateTime.Now - start).TotalSeconds);
        output.Info(3014, string.Create(CultureInfo.InvariantCulture,
            $"BACKUP {(log ? "LOG" : "DATABASE")} successfully processed {pages} pages in {seconds:0.000} seconds ({pages * 8192 / 1048576.0 / seconds:0.000} MB/sec)."));

        var uncompressed = written;
        if (header.Compressed)
        {
            var plain = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".tmp");
            uncompressed = BackupFile.Write(plain, header with { Compressed = false }, image);
            File.Delete(plain);
        }
        Catalog.AddBackupSet(new BackupSetRow(0, header.BackupSetUuid, db.Name, db.DatabaseGuid, type, header.Name, header.Description,
            first, last, checkpoint, header.DatabaseBackupLsn, header.DifferentialBaseGuid, uncompressed, written, header.Start,
            header.Finish, header.HasChecksums, copyOnly, db.RecoveryModel, Path.GetFullPath(path)));
        if (log) db.LastLogBackupLsn = last;
        else if (!copyOnly && !differential)
        {
            db.DifferentialBase = header.BackupSetUuid;
            if (db.RecoveryModel != "SIMPLE") db.LastLogBackupLsn ??= first;
        }
        Catalog.Save(db);
    }

    // ── RESTORE ──────────────────────────────────────────────────────────────────────────────

    [GeneratedRegex(@"^RESTORE\s+(VERIFYONLY|FILELISTONLY|DATABASE|LOG)\s+(?:(\S+)\s+)?FROM\s+DISK\s*=\s*(@\w+|N?'(?:[^']|'')*')\s*(?:WITH\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex RestorePattern();

    private void Restore(Session session, Match m, Dictionary<string, object?> p, Output output)
    {
        var verb = m.Groups[1].Value.ToUpperInvariant();
        var path = Value(m.Groups[3].Value, p);
        var options = Options(m.Groups[4].Value, p);
        var stats = options.TryGetValue("STATS", out var st) && int.TryParse(st, out var s) && s > 0 ? s : 0;
        var terminating = verb switch
        {
            "VERIFYONLY" => "VERIFY DATABASE is terminating abnormally.",
            "FILELISTONLY" => "RESTORE FILELIST is terminating abnormally.",
            _ => $"RESTORE {verb} is terminating abnormally.",
        };
        var (header, image) = BackupFile.Read(path, verb == "VERIFYONLY", terminating);
        if (verb == "VERIFYONLY")
        {
            if (stats > 0) Progress(output, stats);
            output.Info(3262, "The backup set on file 1 is valid.");
            return;
        }
        if (verb == "FILELISTONLY")
        {
            var set = new ResultSet(new Column("LogicalName", SqlType.NVarChar), new Column("PhysicalName", SqlType.NVarChar),
                new Column("Type", SqlType.NVarChar), new Column("FileGroupName", SqlType.NVarChar), new Column("Size", SqlType.Decimal),
                new Column("MaxSize", SqlType.Decimal), new Column("FileId", SqlType.BigInt));
            var id = 0L;
            foreach (var f in header.Files)
                set.Add(f.LogicalName, f.PhysicalName, f.Type, f.Type == "D" ? "PRIMARY" : null, f.Size, 35184372080640m, ++id);
            output.Result(set);
            return;
        }
        var name = Value(m.Groups[2].Value, p);
        SqlFailure Fail(int number, string text) => new((number, 16, text), (3013, 16, terminating));
        var log = verb == "LOG";
        if (log != (header.Type == "L"))
            throw Fail(3135, $"The backup set in file '{path}' was created by {(header.Type == "L" ? "BACKUP LOG" : "BACKUP DATABASE")} and cannot be used for this restore operation.");
        var recover = !options.ContainsKey("NORECOVERY");
        var db = Catalog.Find(name);
        if (header.Type == "D")
        {
            if (db is not null && db.State == "ONLINE" && !options.ContainsKey("REPLACE"))
                throw Fail(3154, $"The backup set holds a backup of a database other than the existing '{db.Name}' database.");
            string Target(BackupFileEntry f) => options.TryGetValue("MOVE:" + f.LogicalName, out var to) && to is not null ? to : f.PhysicalName;
            foreach (var key in options.Keys.Where(k => k.StartsWith("MOVE:", StringComparison.Ordinal)))
                if (header.Files.All(f => !string.Equals("MOVE:" + f.LogicalName, key, StringComparison.OrdinalIgnoreCase)))
                    throw Fail(3234, $"Logical file '{key[5..]}' is not part of database '{name}'. Use RESTORE FILELISTONLY to list the logical file names.");
            var data = Target(header.Files.First(f => f.Type == "D"));
            var logFile = Target(header.Files.First(f => f.Type == "L"));
            foreach (var target in new[] { data, logFile })
            {
                if (Catalog.Databases.FirstOrDefault(d => d != db && (SamePath(d.DataPath, target) || SamePath(d.LogPath, target))) is { } user)
                    throw Fail(1834, $"The file '{target}' cannot be overwritten.  It is being used by database '{user.Name}'.");
                if (Path.GetDirectoryName(Path.GetFullPath(target)) is not { } dir || !Directory.Exists(dir))
                    throw Fail(5133, $"Directory lookup for the file \"{target}\" failed with the operating system error 3(The system cannot find the path specified.).");
            }
            if (db is not null && !SamePath(db.DataPath, data)) File.Delete(db.DataPath);
            db ??= new DatabaseEntry { Id = Catalog.NextId(), Name = name, Owner = _login };
            db.DataPath = data;
            db.LogPath = logFile;
            db.DatabaseGuid = Guid.NewGuid();
            db.RecoveryModel = header.RecoveryModel;
            db.DifferentialBase = header.BackupSetUuid;
            db.LastLogBackupLsn = null;
        }
        else
        {
            if (db is null || db.State == "ONLINE")
                throw Fail(3117, "The log or differential backup cannot be restored because no files are ready to rollforward.");
            if (header.Type == "I" && header.DifferentialBaseGuid != db.DifferentialBase)
                throw Fail(3136, "This differential backup cannot be restored because the database has not been restored to the correct earlier state.");
            if (header.Type == "L" && header.FirstLsn > db.RestoredLsn)
                throw Fail(4305, $"The log in this backup set begins at LSN {header.FirstLsn}, which is too recent to apply to the database. An earlier log backup that includes LSN {db.RestoredLsn} can be restored.");
            if (header.Type == "L" && header.LastLsn <= db.RestoredLsn)
                throw Fail(4326, $"The log in this backup set terminates at LSN {header.LastLsn}, which is too early to apply to the database. A more recent log backup that includes LSN {db.RestoredLsn} can be restored.");
        }
        // Differential and log restores also just overwrite the data file with the SQLite image
        // stored in the backup, and no log records are replayed. Options other than NORECOVERY,
        // REPLACE, MOVE and STATS are ignored, so STOPAT has no effect, unlike in SQL Server.
        File.WriteAllBytes(db.DataPath, image);
        if (stats > 0) Progress(output, stats);
        db.RestoredLsn = header.LastLsn;
        db.Lsn = Math.Max(db.Lsn, header.LastLsn);
        db.State = recover ? "ONLINE" : "RESTORING";
        Catalog.Save(db);
        var pages = Pages(image.Length);
        // As with BACKUP, only the data file is reported, whereas SQL Server prints a
        // processed-pages line for the log file as well.
        output.Info(4035, $"Processed {pages} pages for database '{db.Name}', file '{header.Files[0].LogicalName}' on file 1.");
        output.Info(3014, $"RESTORE {verb} successfully processed {pages} pages.");
    }

    private static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // ── DBCC CHECKDB, CREATE / DROP DATABASE, ownership ─────────────────────────────────────

    [GeneratedRegex(@"^DBCC\s+CHECKDB\s*\(\s*(@\w+|N?'(?:[^']|'')*'|\[[^\]]+\]|\w+)\s*\)", RegexOptions.IgnoreCase)]
    private static partial Regex CheckDbPattern();

    private void CheckDb(string name, Output output)
    {
        var db = Catalog.Find(name) ?? throw new SqlFailure((2520, 16,
            $"Could not find database '{name}'. The database either does not exist, or was dropped before a statement tried to use it. Verify if the database exists by querying the sys.databases catalog view."));
        if (db.State != "ONLINE") throw Unavailable(db);
        var findings = new List<string>();
        try
        {
            using var connection = Catalog.Open(db.DataPath);
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (reader.GetString(0) != "ok") findings.Add(reader.GetString(0));
        }
        catch (SqliteException e) { findings.Add(e.Message); }
        if (findings.Count > 0)
        {
            throw new SqlFailure(findings.Select(f => (8939, (byte)16, $"Table error: database '{db.Name}': {f}"))
                .Append(((int)8989, (byte)16, $"CHECKDB found 0 allocation errors and {findings.Count} consistency errors in database '{db.Name}'.")).ToArray());
        }
        db.LastGoodCheckDb = DateTime.Now;
        Catalog.Save(db);
    }

    [GeneratedRegex(@"^CREATE\s+DATABASE\s+(\[[^\]]+\]|\w+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex CreateDbPattern();

    [GeneratedRegex(@"^ALTER\s+DATABASE\s+(\[[^\]]+\]|\w+)\s+SET\s+RECOVERY\s+(FULL|SIMPLE|BULK_LOGGED)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex RecoveryPattern();

    [GeneratedRegex(@"^USE\s+(\[[^\]]+\]|\w+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex UsePattern();

    [GeneratedRegex(@"^DROP\s+DATABASE\s+(\[[^\]]+\]|\w+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex DropDbPattern();

    private void CreateDatabase(string name)
    {
        if (Catalog.Find(name) is not null)
            throw new SqlFailure((1801, 16, $"Database '{name}' already exists. Choose a different database name."));
        var path = Path.Combine(_folder, name + ".mdf");
        // Only the data file is created; the log path is recorded but no file is written there.
        // SQL Server creates both files.
        using (Catalog.Open(path)) { }
        Catalog.Save(new DatabaseEntry { Id = Catalog.NextId(), Name = name, Owner = _login, DataPath = path, LogPath = Path.Combine(_folder, name + "_log.ldf") });
    }

    private void Drop(string name)
    {
        var db = Catalog.Find(name) ?? throw new SqlFailure((3701, 11, $"Cannot drop the database '{name}', because it does not exist or you do not have permission."));
        if (db.IsSystem) throw new SqlFailure((3708, 16, $"Cannot drop the database '{db.Name}' because it is a system database."));
        // Drop does not check whether any session is using the database, so it never fails with
        // SQL Server's "currently in use" error 3702.
        File.Delete(db.DataPath);
        File.Delete(db.LogPath);
        Catalog.Remove(db);
    }

    /// <summary>RestoreCommands.DropTestDatabase: refuses non-test names, 0 when gone, else drops and answers 1.</summary>
    private void DropBatch(Dictionary<string, object?> p, Output output)
    {
        var name = Text(p, "@name");
        if (!Catalog.Like(name, @"VelleTor\_Test\_%", '\\', caseSensitive: true))
            throw new SqlFailure((50000, 16, "Refusing to drop a database that is not a VelleTor_Test_ database."));
        var db = Catalog.Find(name);
        if (db is not null) Drop(db.Name);
        output.Result(new ResultSet(new Column("", SqlType.Int)).Add(db is null ? 0 : 1));
    }

    /// <summary>RestoreCommands.TakeOwnership: the stand-in's one login is sysadmin, so the batch returns at once.</summary>
    private static void TakeOwnership() { }
}
