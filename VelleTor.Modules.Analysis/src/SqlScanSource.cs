/*
 * Runs one health scan over a single SqlConnection and turns what it reads into a scored
 * HealthScan. The outer ScanAsync opens the connection and maps failures to localized
 * SdlExceptions. The inner ScanAsync first does three required reads: the server, the databases
 * and the files. It then runs each optional read through CheckAsync, which records a NotChecked
 * finding and yields null when the server refuses. From those rows it builds the disk, database
 * and slow-query rows and appends findings to one shared list. Fragmentation reads come last
 * because they switch the connection's database, and HealthScoring turns the finished list into
 * score and level.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using VelleTor.Core;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Modules.Analysis;

/// <summary>
/// The live scan: read-only queries against SQL Server's catalog, msdb's backup history and the DMVs,
/// turned into the scan rows and the findings. A check that the server refuses becomes a NotChecked
/// finding (ANL-29xx); only the server, database and file reads fail the whole scan.
/// </summary>
internal sealed class SqlScanSource(Func<string, Secret> resolveSecret) : IScanSource
{
    /// <summary>Catalog and DMV reads; the same limit the backup module gives its metadata queries.</summary>
    private const int CommandTimeoutSeconds = 60;

    /// <summary>Index statistics read every index of a database, so they get longer.</summary>
    private const int FragmentationTimeoutSeconds = 600;

    /// <summary>
    /// Age limits for the per-database checks: a full backup more than 7 whole days old, a log
    /// backup more than 24 hours old, or a CHECKDB more than 30 whole days old raises a finding.
    /// </summary>
    private const int FullBackupMaxDays = 7;
    private const int LogBackupMaxHours = 24;
    private const int IntegrityMaxDays = 30;
    /// <summary>
    /// Compared with the first value of MemorySql; 2147483647 MB is the setting SQL Server keeps
    /// when max server memory was never limited.
    /// </summary>
    private const int MemoryUnlimitedMb = int.MaxValue;
    /// <summary>
    /// Compared with SERVERPROPERTY('EngineEdition') from ServerSql.
    /// </summary>
    private const int ExpressEngineEdition = 4;
    /// <summary>
    /// With the 80 percent below, the Express finding starts at 10240 × 80 / 100 = 8192 MB of data
    /// in one database.
    /// </summary>
    private const long ExpressLimitMb = 10240;
    private const int ExpressWarnPercent = 80;
    /// <summary>
    /// A fixed growth below 64 MB (8192 pages) is flagged as small.
    /// </summary>
    private const long SmallGrowthMb = 64;
    /// <summary>
    /// Free space below 20 percent is yellow and below 10 percent is red; for example 50 GB free of
    /// 400 GB is 12.5 percent, which is yellow.
    /// </summary>
    private const decimal DiskRedPercent = 10m;
    private const decimal DiskYellowPercent = 20m;
    private const int SlowQueryCount = 20;
    /// <summary>
    /// Only indexes of at least 1000 pages are read, and only those at 30 percent or more raise a
    /// finding.
    /// </summary>
    private const long FragmentationMinPages = 1000;
    private const decimal FragmentationMinPercent = 30m;

    /// <summary>Ids 1–4 are master, tempdb, model and msdb.</summary>
    private const int LastSystemDatabaseId = 4;

    /// <summary>
    /// One row. Local and UTC clock together give the server's offset, and tempdb's create date
    /// serves as the service's start time, since tempdb is rebuilt at each start.
    /// </summary>
    private const string ServerSql = """
        SELECT CAST(@@SERVERNAME AS nvarchar(256)), CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)),
            CAST(SERVERPROPERTY('Edition') AS nvarchar(256)), CAST(SERVERPROPERTY('EngineEdition') AS int),
            GETDATE(), GETUTCDATE(), (SELECT create_date FROM sys.databases WHERE database_id = 2);
        """;

    /// <summary>
    /// Leaves out tempdb (id 2) and database snapshots. Column 7 is the last good CHECKDB as a
    /// datetime, or NULL.
    /// </summary>
    private const string DatabasesSql = """
        SELECT d.database_id, d.name, d.state_desc, d.recovery_model_desc, d.page_verify_option_desc,
            d.is_auto_shrink_on, d.is_auto_close_on, CAST(DATABASEPROPERTYEX(d.name, 'LastGoodCheckDbTime') AS datetime)
        FROM sys.databases AS d
        WHERE d.database_id <> 2 AND d.source_database_id IS NULL
        ORDER BY d.name;
        """;

    /// <summary>
    /// Every file of every database; size and fixed growth are in 8 KB pages, while a growth
    /// flagged as percent is a percentage.
    /// </summary>
    private const string FilesSql = """
        SELECT mf.database_id, mf.type, mf.size, mf.growth, mf.is_percent_growth, mf.physical_name
        FROM sys.master_files AS mf;
        """;

    private const string MemorySql = """
        SELECT CAST(value_in_use AS bigint) FROM sys.configurations WHERE name = N'max server memory (MB)';
        """;

    /// <summary>
    /// The newest backup set per database and backup type. A set striped over several media
    /// families returns one row per family.
    /// </summary>
    private const string BackupsSql = """
        SELECT bs.database_name, bs.type, bs.backup_finish_date, bs.has_backup_checksums, bmf.physical_device_name
        FROM msdb.dbo.backupset AS bs
        JOIN msdb.dbo.backupmediafamily AS bmf ON bmf.media_set_id = bs.media_set_id
        WHERE bs.backup_set_id IN (SELECT MAX(backup_set_id) FROM msdb.dbo.backupset GROUP BY database_name, type);
        """;

    /// <summary>
    /// The columns come back as database name, log size and log space used percent, so the mapping
    /// reads column 2.
    /// </summary>
    private const string LogSpaceSql = "DBCC SQLPERF(LOGSPACE);";

    /// <summary>The backup module's volume query, word for word.</summary>
    private const string VolumesSql = """
        SELECT vs.volume_mount_point, vs.available_bytes, vs.total_bytes, mf.physical_name
        FROM sys.master_files AS mf
        CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) AS vs;
        """;

    private const string SlowQueriesSql = """
        SELECT TOP (@top) qs.execution_count, qs.total_worker_time, st.dbid, st.text,
            qs.statement_start_offset, qs.statement_end_offset
        FROM sys.dm_exec_query_stats AS qs
        CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) AS st
        ORDER BY qs.total_worker_time DESC;
        """;

    /// <summary>Runs in the database the connection was switched to.</summary>
    private const string FragmentationSql = """
        SELECT OBJECT_SCHEMA_NAME(s.object_id), OBJECT_NAME(s.object_id), i.name, s.page_count, s.avg_fragmentation_in_percent
        FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') AS s
        JOIN sys.indexes AS i ON i.object_id = s.object_id AND i.index_id = s.index_id
        WHERE s.page_count >= @minPages AND s.index_id > 0
        ORDER BY s.avg_fragmentation_in_percent DESC;
        """;

    /// <summary>
    /// Each record matches its query's columns by ordinal, so reordering a SELECT needs the
    /// matching change in its mapping lambda below.
    /// </summary>
    private sealed record ServerRow(string Name, string Version, string Edition, int EngineEdition, DateTime Now, DateTime NowUtc, DateTime? Started);

    private sealed record DatabaseRow(int Id, string Name, string State, string Recovery, string PageVerify, bool AutoShrink, bool AutoClose, DateTime? LastGoodCheckDb);

    private sealed record FileRow(int DatabaseId, int Type, long Pages, long Growth, bool PercentGrowth, string PhysicalName);

    private sealed record BackupRow(DateTime? Finish, bool HasChecksums, string Device);

    private sealed record VolumeRow(string Mount, long Available, long Total, string PhysicalName);

    /// <inheritdoc />
    public async Task<HealthScan> ScanAsync(AnalysisOptions options, DateTimeOffset startedUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The factory builds the connection from the analysis options and resolves the password
        // secret through the given resolver.
        var factory = new AnalysisConnectionFactory(options.Connection, resolveSecret);
        await using SqlConnection connection = factory.CreateConnection();
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            // A failure to open is reported as ConnectionFailed with the server name and the
            // redacted server message.
            throw Failed(new LocalizedMessage(AnalysisMessages.ConnectionFailed, factory.Server, SecretRedactor.Redact(ex.Message)), ex);
        }
        // Only SqlExceptions from the required reads reach here, since CheckAsync catches its own.
        // Cancellation and other exceptions pass through unchanged.
        try
        {
            return await ScanAsync(connection, options, startedUtc, cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            // -2 is SqlClient's own number for a command timeout.
            throw Failed(new LocalizedMessage(ex.Number == -2 ? AnalysisMessages.ScanTimeout : AnalysisMessages.ScanSqlError, SecretRedactor.Redact(ex.Message)), ex);
        }
    }

    private static async Task<HealthScan> ScanAsync(SqlConnection connection, AnalysisOptions options, DateTimeOffset startedUtc, CancellationToken cancellationToken)
    {
        // Blank names are dropped and the rest trimmed and compared case-insensitively, so " Sales
        // " excludes the database named sales.
        HashSet<string> excluded = new(options.ExcludeDatabases.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        List<Finding> findings = [];

        // ServerSql always returns one row, and its two clocks are never NULL, hence [0] and
        // .Value.
        ServerRow server = (await ReadAsync(connection, ServerSql, null, r => new ServerRow(
            Text(r, 0), Text(r, 1), Text(r, 2), (int)Int64(r, 3), Time(r, 4)!.Value, Time(r, 5)!.Value, Time(r, 6)), cancellationToken).ConfigureAwait(false))[0];
        // The server reports local times; its offset from UTC turns them into instants.
        TimeSpan offset = TimeSpan.FromMinutes(Math.Round((server.Now - server.NowUtc).TotalMinutes));
        // Attaches the server's offset to a local time. At UTC+2, GETDATE 14:00 and GETUTCDATE
        // 12:00 give 120 minutes, so a finish time of 10:30 becomes 08:30 UTC. The rounding
        // absorbs the moment between the two clock reads.
        DateTimeOffset Local(DateTime time) => new(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), offset);

        // The full list stays for the slow-query name lookup; only the filtered list gets rows and
        // findings.
        List<DatabaseRow> allDatabases = await ReadAsync(connection, DatabasesSql, null, r => new DatabaseRow(
            (int)Int64(r, 0), Text(r, 1), Text(r, 2), Text(r, 3), Text(r, 4), Flag(r, 5), Flag(r, 6), Time(r, 7)), cancellationToken).ConfigureAwait(false);
        List<DatabaseRow> databases = allDatabases.Where(d => !excluded.Contains(d.Name)).ToList();
        List<FileRow> files = await ReadAsync(connection, FilesSql, null, r => new FileRow(
            (int)Int64(r, 0), (int)Int64(r, 1), Int64(r, 2), Int64(r, 3), Flag(r, 4), Text(r, 5)), cancellationToken).ConfigureAwait(false);

        // Each optional read yields null when refused; later code treats null as nothing to judge,
        // while the NotChecked finding already stands for it.
        List<long>? memory = await CheckAsync(findings, AnalysisMessages.CheckMemoryFailed, null, () =>
            ReadAsync(connection, MemorySql, null, r => Int64(r, 0), cancellationToken)).ConfigureAwait(false);
        List<(string Database, string Type, BackupRow Backup)>? backupRows = await CheckAsync(findings, AnalysisMessages.CheckBackupHistoryFailed, null, () =>
            ReadAsync(connection, BackupsSql, null, r => (Text(r, 0), Text(r, 1), new BackupRow(Time(r, 2), Flag(r, 3), Text(r, 4))), cancellationToken)).ConfigureAwait(false);
        List<(string Database, decimal UsedPercent)>? logSpace = await CheckAsync(findings, AnalysisMessages.CheckLogSpaceFailed, null, () =>
            ReadAsync(connection, LogSpaceSql, null, r => (Text(r, 0), Number(r, 2)), cancellationToken)).ConfigureAwait(false);
        List<VolumeRow>? volumes = await CheckAsync(findings, AnalysisMessages.CheckDiskFailed, null, () =>
            ReadAsync(connection, VolumesSql, null, r => new VolumeRow(Text(r, 0), Int64(r, 1), Int64(r, 2), Text(r, 3)), cancellationToken)).ConfigureAwait(false);
        List<ScanSlowQuery>? slowQueries = await CheckAsync(findings, AnalysisMessages.CheckSlowQueriesFailed, null, () =>
            ReadAsync(connection, SlowQueriesSql, c => c.Parameters.Add(new SqlParameter("@top", System.Data.SqlDbType.Int) { Value = SlowQueryCount }),
                r => SlowQuery(r, allDatabases), cancellationToken)).ConfigureAwait(false);

        // Server-level findings.
        int major = int.TryParse(server.Version.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ? parsed : 0;
        // The major version parses from the text before the first dot, for example 16 from
        // "16.0.1000.6". An unparsable version gives 0, an empty year and the unsupported finding.
        string year = ProductYear(major);
        if (major < 14) Add(findings, AnalysisMessages.ServerUnsupported, FindingPriority.Red, AnalysisMessages.CategoryServer, null, year, server.Version);
        else if (major == 14) Add(findings, AnalysisMessages.Server2017, FindingPriority.Yellow, AnalysisMessages.CategoryServer, null, year, server.Version);
        // List pattern: matches when the first row equals the unlimited value; an empty or null
        // result matches nothing.
        if (memory is [MemoryUnlimitedMb, ..]) Add(findings, AnalysisMessages.MemoryUnlimited, FindingPriority.Yellow, AnalysisMessages.CategoryServer, null);

        List<ScanDisk> disks = [];
        // VolumesSql returns one row per database file, so a volume is kept once per mount point;
        // a missing check gives no disks.
        foreach (VolumeRow volume in (volumes ?? []).DistinctBy(v => v.Mount, StringComparer.OrdinalIgnoreCase))
        {
            // A total of zero counts as 0 percent free and so becomes a red finding.
            decimal freePercent = volume.Total > 0 ? Math.Round(volume.Available * 100m / volume.Total, 2) : 0m;
            ScanDisk disk = new(volume.Mount, Gb(volume.Total), Gb(volume.Available), freePercent);
            disks.Add(disk);
            if (freePercent < DiskYellowPercent)
            {
                Add(findings, AnalysisMessages.DiskLow, freePercent < DiskRedPercent ? FindingPriority.Red : FindingPriority.Yellow, AnalysisMessages.CategoryDisk, null,
                    disk.Mount, Format(disk.FreeGb), Format(disk.FreePercent));
            }
        }

        // The newest backup of each kind per database; a striped backup's first family names the path.
        Dictionary<(string, string), BackupRow> backups = [];
        foreach (var row in (backupRows ?? []).Where(b => b.Backup.Finish is not null)) backups.TryAdd((row.Database, row.Type), row.Backup);

        Dictionary<string, decimal> logUsed = new(StringComparer.OrdinalIgnoreCase);
        // The first row per name wins, matched case-insensitively.
        foreach (var row in logSpace ?? []) logUsed.TryAdd(row.Database, row.UsedPercent);

        List<ScanDatabase> scanned = [];
        foreach (DatabaseRow database in databases)
        {
            // Sizes are page sums times 8 KB, in whole MB: 128000 data pages give 1000 MB.
            List<FileRow> own = files.Where(f => f.DatabaseId == database.Id).ToList();
            long dataMb = own.Where(f => f.Type == 0).Sum(f => f.Pages) * 8 / 1024;
            long logMb = own.Where(f => f.Type == 1).Sum(f => f.Pages) * 8 / 1024;
            // The newest finish of that type, turned from server-local time to UTC, or null when
            // there is none.
            DateTimeOffset? Last(string type) => backups.TryGetValue((database.Name, type), out BackupRow? b) ? Local(b.Finish!.Value).ToUniversalTime() : null;
            backups.TryGetValue((database.Name, "D"), out BackupRow? full);
            DateTimeOffset? lastFull = Last("D"), lastDiff = Last("I"), lastLog = Last("L");
            // SQL Server answers 1900-01-01 for a database CHECKDB never passed, and NULL where it keeps no such date.
            DateTimeOffset? lastCheck = database.LastGoodCheckDb is { Year: > 1900 } checkedAt ? Local(checkedAt).ToUniversalTime() : null;
            // The row is added before the online check, so offline databases still appear in the
            // list, and with a null log percent when DBCC listed no row.
            scanned.Add(new ScanDatabase(database.Name, string.Empty, database.State, database.Recovery, dataMb, (int)logMb,
                logUsed.TryGetValue(database.Name, out decimal used) ? used : null,
                lastFull, lastDiff, lastLog, lastCheck, full?.Device ?? string.Empty));

            string name = database.Name;
            // A database that is not online gets this one finding and skips all its other checks.
            if (!string.Equals(database.State, "ONLINE", StringComparison.OrdinalIgnoreCase))
            {
                Add(findings, AnalysisMessages.DatabaseNotOnline, FindingPriority.Red, AnalysisMessages.CategoryAccess, name, database.State);
                continue;
            }

            // Backup findings need the history; when that read failed, none are raised.
            if (backupRows is not null)
            {
                // Days floors, so a full backup 7 days and 23 hours old counts as 7 and passes,
                // while 8 days does not.
                if (lastFull is null)
                {
                    Add(findings, AnalysisMessages.NeverFullBackup, FindingPriority.Red, AnalysisMessages.CategoryBackup, name);
                }
                else if (Days(startedUtc - lastFull.Value) > FullBackupMaxDays)
                {
                    // A recent differential on top of the old full still protects the data, so it is only yellow.
                    if (lastDiff > lastFull && Days(startedUtc - lastDiff.Value) <= FullBackupMaxDays)
                        Add(findings, AnalysisMessages.FullBackupOldWithDiff, FindingPriority.Yellow, AnalysisMessages.CategoryBackup, name,
                            Format(Days(startedUtc - lastFull.Value)), Format(Days(startedUtc - lastDiff.Value)));
                    else
                        Add(findings, AnalysisMessages.FullBackupOld, FindingPriority.Red, AnalysisMessages.CategoryBackup, name, Format(Days(startedUtc - lastFull.Value)));
                }
                // Judged on the newest full backup only.
                if (full is { HasChecksums: false }) Add(findings, AnalysisMessages.BackupWithoutChecksum, FindingPriority.Yellow, AnalysisMessages.CategoryBackup, name);
                // The backup file on a volume that holds this database's data files dies with them.
                string? sharedMount = full is null ? null : volumes?
                    .Where(v => own.Any(f => f.Type == 0 && string.Equals(f.PhysicalName, v.PhysicalName, StringComparison.OrdinalIgnoreCase)))
                    .Select(v => v.Mount)
                    .FirstOrDefault(m => m.Length > 0 && full.Device.StartsWith(m, StringComparison.OrdinalIgnoreCase));
                // Example: a data file D:\Data\x.mdf on mount D:\ and a full backup to
                // D:\Backup\x.bak give the finding with D:\.
                if (sharedMount is not null) Add(findings, AnalysisMessages.BackupOnDataDisk, FindingPriority.Yellow, AnalysisMessages.CategoryBackup, name, sharedMount);
                // System databases keep no log chain of their own worth a finding.
                if (database.Id > LastSystemDatabaseId && !string.Equals(database.Recovery, "SIMPLE", StringComparison.OrdinalIgnoreCase))
                {
                    // Only for databases above id 4 in a recovery model other than SIMPLE; over 24
                    // hours is yellow, and the message shows whole hours.
                    if (lastLog is null)
                        Add(findings, AnalysisMessages.NeverLogBackup, FindingPriority.Red, AnalysisMessages.CategoryBackup, name);
                    else if ((startedUtc - lastLog.Value).TotalHours > LogBackupMaxHours)
                        Add(findings, AnalysisMessages.LogBackupOld, FindingPriority.Yellow, AnalysisMessages.CategoryBackup, name, Format((int)(startedUtc - lastLog.Value).TotalHours));
                }
            }

            // A NULL date raises neither integrity finding; the 1900 marker is red, and a good
            // check older than 30 whole days is yellow.
            if (database.LastGoodCheckDb is { Year: <= 1900 })
                Add(findings, AnalysisMessages.IntegrityNever, FindingPriority.Red, AnalysisMessages.CategoryIntegrity, name);
            else if (lastCheck is { } checkTime && Days(startedUtc - checkTime) > IntegrityMaxDays)
                Add(findings, AnalysisMessages.IntegrityOld, FindingPriority.Yellow, AnalysisMessages.CategoryIntegrity, name, Format(Days(startedUtc - checkTime)));

            // Any page verify option but CHECKSUM, for example TORN_PAGE_DETECTION or NONE, is
            // named in the finding.
            if (!string.Equals(database.PageVerify, "CHECKSUM", StringComparison.OrdinalIgnoreCase))
                Add(findings, AnalysisMessages.PageVerifyNotChecksum, FindingPriority.Yellow, AnalysisMessages.CategorySettings, name, database.PageVerify);
            if (database.AutoShrink) Add(findings, AnalysisMessages.AutoShrinkOn, FindingPriority.Yellow, AnalysisMessages.CategorySettings, name);
            if (database.AutoClose) Add(findings, AnalysisMessages.AutoCloseOn, FindingPriority.Yellow, AnalysisMessages.CategorySettings, name);

            // Compares the whole-MB sums of log and data files.
            if (logMb > dataMb) Add(findings, AnalysisMessages.LogLargerThanData, FindingPriority.Yellow, AnalysisMessages.CategoryLog, name, Format(logMb), Format(dataMb));
            // Integer form of dataMb ≥ 80 percent of 10240; at 9000 MB the finding shows 9000 ×
            // 100 / 10240 = 87 percent.
            if (server.EngineEdition == ExpressEngineEdition && dataMb * 100 >= ExpressLimitMb * ExpressWarnPercent)
                Add(findings, AnalysisMessages.ExpressLimit, FindingPriority.Yellow, AnalysisMessages.CategoryCapacity, name, Format(dataMb), Format(dataMb * 100 / ExpressLimitMb));

            // Growth of 0 means the file does not grow at all; that is no growth setting to judge.
            foreach (FileRow file in own.Where(f => f.Type is 0 or 1 && f.Growth > 0))
            {
                // Percent growth is always flagged. Fixed growth is in pages: 6400 pages is 50 MB
                // and small, while 8192 pages is 64 MB and passes.
                if (file.PercentGrowth)
                    Add(findings, AnalysisMessages.PercentGrowth, FindingPriority.Yellow, AnalysisMessages.CategoryFiles, name, file.PhysicalName, Format(file.Growth));
                else if (file.Growth * 8 / 1024 < SmallGrowthMb)
                    Add(findings, AnalysisMessages.SmallGrowth, FindingPriority.Yellow, AnalysisMessages.CategoryFiles, name, file.PhysicalName, Format(file.Growth * 8 / 1024));
            }
        }

        // Fragmentation runs last: it switches the connection from database to database.
        List<ScanFragmentation> fragmentation = [];
        // Only online user databases are read; system and offline ones are skipped.
        if (options.FragmentationCheck)
        {
            foreach (DatabaseRow database in databases.Where(d => d.Id > LastSystemDatabaseId && string.Equals(d.State, "ONLINE", StringComparison.OrdinalIgnoreCase)))
            {
                // A refused database becomes its own NotChecked finding naming it, and the loop
                // goes on with the next.
                List<ScanFragmentation>? rows = await CheckAsync(findings, AnalysisMessages.CheckFragmentationFailed, database.Name, async () =>
                {
                    // Switches the shared connection to this database, since the query reads
                    // DB_ID(); the connection stays there afterwards.
                    await connection.ChangeDatabaseAsync(database.Name, cancellationToken).ConfigureAwait(false);
                    // prepare runs after ReadAsync sets the 60-second timeout, so the 600 seconds
                    // here replace it.
                    return await ReadAsync(connection, FragmentationSql,
                        c => { c.CommandTimeout = FragmentationTimeoutSeconds; c.Parameters.Add(new SqlParameter("@minPages", System.Data.SqlDbType.BigInt) { Value = FragmentationMinPages }); },
                        r => new ScanFragmentation(database.Name, Text(r, 0) + "." + Text(r, 1), Text(r, 2), Int64(r, 3), Math.Round(Number(r, 4), 2)),
                        cancellationToken).ConfigureAwait(false);
                }).ConfigureAwait(false);
                // Null means this database's read failed, so there are no rows to add.
                if (rows is null) continue;
                fragmentation.AddRange(rows);
                // Rows come most fragmented first, so the first one names the worst table.
                List<ScanFragmentation> fragmented = rows.Where(f => f.FragmentationPercent >= FragmentationMinPercent).ToList();
                // At most one finding per database, counting its indexes at 30 percent or more.
                if (fragmented.Count > 0)
                    Add(findings, AnalysisMessages.IndexFragmentation, FindingPriority.Yellow, AnalysisMessages.CategoryPerformance, database.Name, Format(fragmented.Count), fragmented[0].Table);
            }
        }

        // The counts feed both the score and the level, and are stored as they are.
        var (red, yellow, notChecked) = HealthScoring.CountRules(findings);
        // Uptime is whole days between the server's clock and tempdb's creation, both read with
        // the server's offset.
        DateTimeOffset serverTime = Local(server.Now);
        DateTimeOffset? started = server.Started is { } start ? Local(start) : null;
        // Findings sort by priority in enum order (Red, Yellow, NotChecked), and the stable sort
        // keeps the order they were added within each. Slow queries of excluded databases are
        // dropped, and total data is the MB sum divided by 1024 to two decimals.
        return new HealthScan
        {
            ScannedUtc = startedUtc,
            Server = new ScanServer(server.Name, server.Version, year, server.Edition, started,
                started is { } s ? Days(serverTime - s) : null, serverTime, scanned.Count, Math.Round(scanned.Sum(d => d.DataMb ?? 0) / 1024m, 2)),
            Score = HealthScoring.Score(red, yellow),
            Level = HealthScoring.LevelOf(red, yellow),
            RedCount = red,
            YellowCount = yellow,
            NotCheckedCount = notChecked,
            Findings = findings.OrderBy(f => f.Priority).ToList(),
            Databases = scanned,
            Disks = disks,
            SlowQueries = (slowQueries ?? []).Where(q => !excluded.Contains(q.Database)).ToList(),
            FragmentationChecked = options.FragmentationCheck,
            Fragmentation = fragmentation
        };
    }

    /// <summary>Runs one check; a SQL error becomes the check's NotChecked finding, carrying the server's message.</summary>
    private static async Task<T?> CheckAsync<T>(List<Finding> findings, string failedCode, string? database, Func<Task<T>> check)
    {
        // Only SqlException is caught, so cancellation still ends the scan.
        try
        {
            return await check().ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            // The finding carries the database, when given, and the server's message as its one
            // parameter.
            Add(findings, failedCode, FindingPriority.NotChecked, AnalysisMessages.CategoryCheck, database, ex.Message);
            // For the list results used here, default is null.
            return default;
        }
    }

    private static async Task<List<T>> ReadAsync<T>(SqlConnection connection, string text, Action<SqlCommand>? prepare, Func<DbDataReader, T> map, CancellationToken cancellationToken)
    {
        // Every command starts with the 60-second limit, which prepare may change.
        await using SqlCommand command = new(text, connection) { CommandTimeout = CommandTimeoutSeconds };
        prepare?.Invoke(command);
        // All rows are read and the reader disposed before returning, so each command ends before
        // the next starts on the shared connection.
        await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        List<T> rows = [];
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(map(reader));
        return rows;
    }

    /// <summary>
    /// Maps one SlowQueriesSql row; the database name comes from the unfiltered list, so an unknown
    /// or NULL id gives an empty name.
    /// </summary>
    private static ScanSlowQuery SlowQuery(DbDataReader reader, List<DatabaseRow> databases)
    {
        long executions = Int64(reader, 0);
        long workerMicroseconds = Int64(reader, 1);
        int? databaseId = reader.IsDBNull(2) ? null : (int)Int64(reader, 2);
        string text = Text(reader, 3);
        // The offsets are byte positions in the UTF-16 batch text; -1 ends the statement with the batch.
        long startOffset = Int64(reader, 4), endOffset = Int64(reader, 5);
        // Offsets are bytes, and halving gives characters, the end being inclusive. Start 10 and
        // end 49 give characters 5 to 25 exclusive; an empty or reversed range keeps the whole
        // text.
        int from = (int)Math.Min(text.Length, startOffset / 2);
        int to = endOffset < 0 ? text.Length : (int)Math.Min(text.Length, endOffset / 2 + 1);
        return new ScanSlowQuery(
            databases.FirstOrDefault(d => d.Id == databaseId)?.Name ?? string.Empty,
            executions,
            Math.Round(workerMicroseconds / 1_000_000m, 2),
            executions > 0 ? Math.Round(workerMicroseconds / 1000m / executions, 2) : 0m,
            (to > from ? text[from..to] : text).Trim());
    }

    /// <summary>
    /// Turns the major version into its release year; any other major gives an empty year.
    /// </summary>
    private static string ProductYear(int major) => major switch
    {
        9 => "2005",
        10 => "2008",
        11 => "2012",
        12 => "2014",
        13 => "2016",
        14 => "2017",
        15 => "2019",
        16 => "2022",
        17 => "2025",
        _ => string.Empty
    };

    private static void Add(List<Finding> findings, string code, FindingPriority priority, string category, string? database, params string[] parameters)
        => findings.Add(new Finding(code, priority, category, database, parameters));

    /// <summary>
    /// The localized message and the technical text both carry the redacted server message, and the
    /// SqlException stays as the inner exception.
    /// </summary>
    private static SdlException Failed(LocalizedMessage message, SqlException ex) => new(message, "The health scan failed: " + SecretRedactor.Redact(ex.Message), ex);

    /// <summary>
    /// Floors, so 7.9 days count as 7 and a span just below zero counts as -1.
    /// </summary>
    private static int Days(TimeSpan span) => (int)Math.Floor(span.TotalDays);

    /// <summary>
    /// Bytes to GiB, two decimals: 1610612736 bytes give 1.5.
    /// </summary>
    private static decimal Gb(long bytes) => Math.Round(bytes / (1024m * 1024m * 1024m), 2);

    private static string Format(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One decimal at most: 12.57 shows as "12.6" and 8.0 as "8".
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// The reader helpers give empty, 0, false or null for DBNull, and use Convert so int,
    /// smallint, bigint or bit columns map alike.
    /// </summary>
    private static string Text(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;

    private static long Int64(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static decimal Number(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static bool Flag(DbDataReader reader, int ordinal)
        => !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static DateTime? Time(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
}
