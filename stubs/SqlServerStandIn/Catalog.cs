// Stand-in for SQL Server, for tests and local runs only: the databases (SQLite files) and the msdb backup history.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>One database: a SQLite file plus the facts SQL Server keeps in master.</summary>
public sealed class DatabaseEntry
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>ONLINE or RESTORING.</summary>
    public string State { get; set; } = "ONLINE";
    public string RecoveryModel { get; set; } = "FULL";
    public string Owner { get; set; } = "";
    public Guid DatabaseGuid { get; set; } = Guid.NewGuid();
    public string DataPath { get; set; } = "";
    public string LogPath { get; set; } = "";
    /// <summary>The end of the (simulated) log: every backup moves it on.</summary>
    public long Lsn { get; set; } = 34_000_000_001_600_001;
    /// <summary>Where the next log backup starts; null while no log chain runs (no full yet, or SIMPLE).</summary>
    public long? LastLogBackupLsn { get; set; }
    /// <summary>The backup_set_uuid of the full a differential builds on.</summary>
    public Guid? DifferentialBase { get; set; }
    /// <summary>While restoring: the LSN the restored data has reached.</summary>
    public long? RestoredLsn { get; set; }
    public DateTime CreateDate { get; set; } = DateTime.Now;
    /// <summary>When DBCC CHECKDB last found the database clean; null = never.</summary>
    public DateTime? LastGoodCheckDb { get; set; }

    public bool IsSystem => Id is 1 or 2 or 4;
    public int StateCode => State == "ONLINE" ? 0 : 1;
    public string LogicalData => Name;
    public string LogicalLog => Name + "_log";
    public long DataBytes => File.Exists(DataPath) ? new FileInfo(DataPath).Length : 0;
    public long LogBytes => File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
}

/// <summary>A row of msdb.dbo.backupset (with the device of backupmediafamily).</summary>
public sealed record BackupSetRow(
    long Id, Guid Uuid, string DatabaseName, Guid DatabaseGuid, string Type, string? Name, string? Description,
    long FirstLsn, long LastLsn, long CheckpointLsn, long DatabaseBackupLsn, Guid? DifferentialBaseGuid,
    long BackupSize, long CompressedBackupSize, DateTime Start, DateTime Finish, bool HasChecksums, bool IsCopyOnly,
    string RecoveryModel, string Device);

/// <summary>
/// The databases of the stand-in: master.mdf holds the database list, msdb.mdf the backup history (both SQLite),
/// tempdb.mdf is empty; every other *.mdf file in the data folder is a user database of that name.
/// </summary>
public sealed class Catalog
{
    private readonly string _folder;
    private readonly string _owner;
    private readonly List<DatabaseEntry> _databases = [];

    public Catalog(string folder, string owner)
    {
        _folder = folder;
        _owner = owner;
        using (var master = Open(MasterPath))
            Exec(master, """
                CREATE TABLE IF NOT EXISTS standin_databases (id INTEGER PRIMARY KEY, name TEXT, state TEXT, recovery_model TEXT,
                  owner TEXT, database_guid TEXT, data_path TEXT, log_path TEXT, lsn INTEGER, last_log_backup_lsn INTEGER,
                  differential_base TEXT, restored_lsn INTEGER, create_date TEXT, last_checkdb TEXT);
                """);
        using (var msdb = Open(Path.Combine(folder, "msdb.mdf")))
            Exec(msdb, """
                CREATE TABLE IF NOT EXISTS backupset (backup_set_id INTEGER PRIMARY KEY AUTOINCREMENT, backup_set_uuid TEXT,
                  database_name TEXT, database_guid TEXT, type TEXT, name TEXT, description TEXT, first_lsn INTEGER, last_lsn INTEGER,
                  checkpoint_lsn INTEGER, database_backup_lsn INTEGER, differential_base_guid TEXT, backup_size INTEGER,
                  compressed_backup_size INTEGER, backup_start_date TEXT, backup_finish_date TEXT, has_backup_checksums INTEGER,
                  is_copy_only INTEGER, recovery_model TEXT);
                CREATE TABLE IF NOT EXISTS backupmediafamily (media_set_id INTEGER PRIMARY KEY, physical_device_name TEXT);
                """);
        using (var tempdb = Open(Path.Combine(folder, "tempdb.mdf"))) { }
        Load();
        foreach (var (id, name) in new[] { (1, "master"), (2, "tempdb"), (4, "msdb") })
        {
            if (_databases.All(d => d.Id != id))
                Save(new DatabaseEntry { Id = id, Name = name, RecoveryModel = "SIMPLE", Owner = "sa", DataPath = Path.Combine(folder, name + ".mdf"), LogPath = Path.Combine(folder, name + "_log.ldf") });
        }
    }

    private string MasterPath => Path.Combine(_folder, "master.mdf");
    private string MsdbPath => Path.Combine(_folder, "msdb.mdf");

    public static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private static void Exec(SqliteConnection connection, string sql, params (string, object?)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>The databases, after picking up *.mdf files dropped into the folder and forgetting vanished ones.</summary>
    public IReadOnlyList<DatabaseEntry> Databases
    {
        get
        {
            // A user database whose data file has gone is forgotten here. SQL Server keeps such a
            // database listed in a failed state until it is dropped.
            foreach (var gone in _databases.Where(d => !d.IsSystem && !File.Exists(d.DataPath)).ToList())
                Remove(gone);
            foreach (var file in Directory.GetFiles(_folder, "*.mdf"))
            {
                if (_databases.Any(d => string.Equals(Path.GetFullPath(d.DataPath), file, StringComparison.Ordinal))) continue;
                var name = Path.GetFileNameWithoutExtension(file);
                if (_databases.Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
                Save(new DatabaseEntry { Id = NextId(), Name = name, Owner = _owner, DataPath = file, LogPath = Path.Combine(_folder, name + "_log.ldf") });
            }
            return _databases.OrderBy(d => d.Id).ToList();
        }
    }

    public DatabaseEntry? Find(string? name)
        => name is null ? null : Databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

    public int NextId() => Math.Max(5, _databases.Select(d => d.Id).DefaultIfEmpty(0).Max() + 1);

    public void Save(DatabaseEntry db)
    {
        if (!_databases.Contains(db)) _databases.Add(db);
        using var master = Open(MasterPath);
        Exec(master, """
            INSERT OR REPLACE INTO standin_databases VALUES ($id, $name, $state, $rm, $owner, $guid, $data, $log, $lsn, $lastlog, $base, $restored, $created, $checkdb);
            """,
            ("$id", db.Id), ("$name", db.Name), ("$state", db.State), ("$rm", db.RecoveryModel), ("$owner", db.Owner),
            ("$guid", db.DatabaseGuid.ToString()), ("$data", db.DataPath), ("$log", db.LogPath), ("$lsn", db.Lsn),
            ("$lastlog", db.LastLogBackupLsn), ("$base", db.DifferentialBase?.ToString()), ("$restored", db.RestoredLsn),
            ("$created", db.CreateDate.ToString("o", CultureInfo.InvariantCulture)),
            ("$checkdb", db.LastGoodCheckDb?.ToString("o", CultureInfo.InvariantCulture)));
    }

    public void Remove(DatabaseEntry db)
    {
        _databases.Remove(db);
        using var master = Open(MasterPath);
        Exec(master, "DELETE FROM standin_databases WHERE id = $id", ("$id", db.Id));
    }

    private void Load()
    {
        using var master = Open(MasterPath);
        using var command = master.CreateCommand();
        command.CommandText = "SELECT * FROM standin_databases";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            _databases.Add(new DatabaseEntry
            {
                Id = reader.GetInt32(0), Name = reader.GetString(1), State = reader.GetString(2), RecoveryModel = reader.GetString(3),
                Owner = reader.GetString(4), DatabaseGuid = Guid.Parse(reader.GetString(5)), DataPath = reader.GetString(6),
                LogPath = reader.GetString(7), Lsn = reader.GetInt64(8),
                LastLogBackupLsn = reader.IsDBNull(9) ? null : reader.GetInt64(9),
                DifferentialBase = reader.IsDBNull(10) ? null : Guid.Parse(reader.GetString(10)),
                RestoredLsn = reader.IsDBNull(11) ? null : reader.GetInt64(11),
                CreateDate = DateTime.Parse(reader.GetString(12), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                LastGoodCheckDb = reader.IsDBNull(13) ? null : DateTime.Parse(reader.GetString(13), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            });
        }
    }

    public void AddBackupSet(BackupSetRow row)
    {
        using var msdb = Open(MsdbPath);
        Exec(msdb, """
            INSERT INTO backupset (backup_set_uuid, database_name, database_guid, type, name, description, first_lsn, last_lsn,
              checkpoint_lsn, database_backup_lsn, differential_base_guid, backup_size, compressed_backup_size, backup_start_date,
              backup_finish_date, has_backup_checksums, is_copy_only, recovery_model)
            VALUES ($uuid, $db, $guid, $type, $name, $desc, $first, $last, $ckpt, $dblsn, $base, $size, $csize, $start, $finish, $chk, $copy, $rm);
            INSERT INTO backupmediafamily VALUES (last_insert_rowid(), $device);
            """,
            ("$uuid", row.Uuid.ToString()), ("$db", row.DatabaseName), ("$guid", row.DatabaseGuid.ToString()), ("$type", row.Type),
            ("$name", row.Name), ("$desc", row.Description), ("$first", row.FirstLsn), ("$last", row.LastLsn), ("$ckpt", row.CheckpointLsn),
            ("$dblsn", row.DatabaseBackupLsn), ("$base", row.DifferentialBaseGuid?.ToString()), ("$size", row.BackupSize),
            ("$csize", row.CompressedBackupSize), ("$start", row.Start.ToString("o", CultureInfo.InvariantCulture)),
            ("$finish", row.Finish.ToString("o", CultureInfo.InvariantCulture)), ("$chk", row.HasChecksums), ("$copy", row.IsCopyOnly),
            ("$rm", row.RecoveryModel), ("$device", row.Device));
    }

    /// <summary>The backup history, newest first.</summary>
    public List<BackupSetRow> BackupSets()
    {
        using var msdb = Open(MsdbPath);
        using var command = msdb.CreateCommand();
        command.CommandText = """
            SELECT b.*, m.physical_device_name FROM backupset AS b LEFT JOIN backupmediafamily AS m ON m.media_set_id = b.backup_set_id
            ORDER BY b.backup_set_id DESC
            """;
        using var r = command.ExecuteReader();
        var rows = new List<BackupSetRow>();
        while (r.Read())
        {
            DateTime Date(int i) => DateTime.Parse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            rows.Add(new BackupSetRow(r.GetInt64(0), Guid.Parse(r.GetString(1)), r.GetString(2), Guid.Parse(r.GetString(3)), r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6), r.GetInt64(7), r.GetInt64(8), r.GetInt64(9),
                r.GetInt64(10), r.IsDBNull(11) ? null : Guid.Parse(r.GetString(11)), r.GetInt64(12), r.GetInt64(13), Date(14), Date(15),
                r.GetInt64(16) != 0, r.GetInt64(17) != 0, r.GetString(18), r.IsDBNull(19) ? "" : r.GetString(19)));
        }
        return rows;
    }

    /// <summary>T-SQL LIKE: % _ [set] and an optional escape character; case-insensitive unless told otherwise.</summary>
    public static bool Like(string? value, string pattern, char? escape = null, bool caseSensitive = false)
    {
        if (value is null) return false;
        var regex = new System.Text.StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            if (escape == c && i + 1 < pattern.Length) regex.Append(Regex.Escape(pattern[++i].ToString()));
            else if (c == '%') regex.Append(".*");
            else if (c == '_') regex.Append('.');
            else if (c == '[' && pattern.IndexOf(']', i + 1) is var end and > 0)
            {
                var set = pattern[(i + 1)..end];
                regex.Append(set.Length == 1 ? Regex.Escape(set) : "[" + set.Replace("\\", "\\\\") + "]");
                i = end;
            }
            else regex.Append(Regex.Escape(c.ToString()));
        }
        regex.Append('$');
        return Regex.IsMatch(value, regex.ToString(), (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.Singleline);
    }
}
