using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using VelleTor.Backup.Packaging;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core;
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;
using VelleTor.Core.Notifications;
using VelleTor.Core.Results;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Restore test of the cloud backup. The newest storage points of each restorable database are downloaded,
/// decrypted, restored into a throw-away test database, checked with DBCC CHECKDB and compared against the row
/// counts recorded at backup time. Test databases left behind by a crashed run are dropped by the next one.
/// </summary>
internal sealed partial class RestoreTestJob : IJob
{
    /// <summary>Job parameter with the database name.</summary>
    public const string DatabaseParameter = "database";

    /// <summary>Buffer size for the download (1 MB).</summary>
    private const int BufferSize = 1024 * 1024;

    private readonly BackupOptions _options;
    private readonly BackupJobOptions _job;
    private readonly BackupServices _services;
    private readonly TimeSpan? _timeLimit;

    /// <summary>
    /// Job for <paramref name="job"/> against the environment in <paramref name="services"/>;
    /// <paramref name="timeLimit"/> overrides the configured maximum duration.
    /// </summary>
    public RestoreTestJob(BackupOptions options, BackupJobOptions job, BackupServices services, TimeSpan? timeLimit = null)
    {
        _options = options;
        _job = job;
        _services = services;
        _timeLimit = timeLimit;
    }

    /// <summary>Caps the whole run; defaults to <see cref="BackupJobOptions.EffectiveMaxDurationMinutes"/>.</summary>
    private TimeSpan Limit => _timeLimit ?? TimeSpan.FromMinutes(_job.EffectiveMaxDurationMinutes);

    /// <summary>The job in user-visible words (log, notification); the configured name, else the id.</summary>
    private string JobLabel => string.IsNullOrWhiteSpace(_job.Name) ? _job.Id : _job.Name.Trim();

    /// <summary>Free space kept in reserve on the staging volume and the SQL Server volumes.</summary>
    private long ReserveBytes => Math.Max(0, _options.Staging.ReserveFreeSpaceGb) * 1024L * 1024L * 1024L;

    /// <summary>Runs the restore test with live progress, see BackupProgressReporter.</summary>
    public async Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The reporter receives every new log line through the event.
        BackupProgressReporter progress = new(_services.ProgressFiles, _job, context.Clock.GetUtcNow);
        context.Log.LineAdded += progress.AddLine;
        // Lines logged before the subscription are replayed, so the progress view starts with the
        // current tail.
        foreach (RunLogLine line in context.Log.Tail)
        {
            progress.AddLine(line);
        }

        try
        {
            await RunAsync(context, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Unsubscribing in finally keeps the log from holding and feeding the reporter after
            // the run, even when it failed.
            context.Log.LineAdded -= progress.AddLine;
            progress.Clear();
        }
    }

    // === the run ================================================================================================

    /// <summary>
    /// Drops every test database left over by a crashed run; the user is told which ones.
    /// </summary>
    private static async Task DropLeftoversAsync(JobContext context, ISqlBackupOperations sql, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> leftovers;
        try
        {
            leftovers = await sql.FindLeftoverTestDatabasesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            context.Log.Warning(new("CORE-4020", ["Leftover check: " + ex.GetType().Name + ": " + ex.Message]));
            return;
        }

        List<string> dropped = [];
        List<string> failed = [];
        foreach (string name in leftovers)
        {
            // Cancellation is honoured between drops, and the drops already done are not reported.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await sql.DropTestDatabaseAsync(name, cancellationToken).ConfigureAwait(false);
                dropped.Add(name);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed.Add(name);
                context.Log.Warning(new("CORE-4020", [$"Dropping '{name}': {ex.GetType().Name}: {ex.Message}"]));
            }
        }

        if (dropped.Count > 0)
        {
            context.Log.Info(new("RST-3002", [string.Join(", ", dropped)]));
        }

        if (failed.Count > 0)
        {
            context.Log.Warning(new("RST-3003", [string.Join(", ", failed)]));
        }
    }

    /// <summary>Maps the SQL errors a restore test can explain to its own messages; <c>null</c> for all others.</summary>
    private static JobOutcome? Translate(SdlException ex, string database)
    {
        LocalizedMessage message = ex.UserMessage;
        if (string.Equals(message.Code, "SQL-1210", StringComparison.Ordinal))
        {
            return JobOutcome.Failed(new("RST-2022"));
        }

        // The argument-count guard keeps a message with fewer arguments from throwing out of
        // range. Such messages fall through to null.
        if (string.Equals(message.Code, "SQL-1203", StringComparison.Ordinal) && message.Args.Count >= 3)
        {
            return JobOutcome.Failed(new("RST-2023", [database, message.Args[0], message.Args[1], message.Args[2]]));
        }

        return null;
    }

    /// <summary>Drops the test database of one step; returns whether it was left behind.</summary>
    private static async Task<bool> DropAsync(Run run, string database, string? testName)
    {
        if (testName == null)
        {
            return false;
        }

        try
        {
            // CancellationToken.None is used so the test database is still dropped after the run
            // was cancelled or timed out. A cancelled token here would leave it behind for the
            // next run's leftover sweep.
            await run.Sql.DropTestDatabaseAsync(testName, CancellationToken.None).ConfigureAwait(false);
            run.Context.Log.Info(new("RST-3060", [testName]), database);
            return false;
        }
        catch (Exception ex)
        {
            run.Context.Log.Warning(new("RST-3061", [testName, DropFailureReason(ex)]), database);
            run.Context.Log.Warning(new("CORE-4020", [ex.GetType().Name + ": " + ex.Message]), database);
            return true;
        }
    }

    /// <summary>The SQL error number of a failed drop, else the exception type.</summary>
    private static string DropFailureReason(Exception ex) =>
        SqlRestoreRunner.FirstSqlErrorNumber(ex) is { } number ? $"SQL {number}" : ex.GetType().Name;

    // === one database ===========================================================================================

    /// <summary>
    /// Restores the newest chain of one database into a test database, checks it with DBCC CHECKDB and compares
    /// its row counts with the backup; the test database name is kept in <paramref name="state"/>.
    /// </summary>
    private async Task<JobOutcome> RestoreAndCheckAsync(Run run, WorkItem item, DatabaseInfo database,
        DbState state, CancellationToken token)
    {
        JobContext context = run.Context;
        ExecutionLog log = context.Log;
        string databaseName = database.Name;
        Stopwatch watch = Stopwatch.StartNew();

        // --- the chain from the manifest ---------------------------------------------------------------------
        RestoreChainPlan plan = RestoreChainPlanner.Plan(run.Manifest.Entries, run.Server.ServerName, databaseName);
        // Without a full backup or a newest point there is nothing to restore. This is a warning,
        // not a failure of the database.
        if (plan.Full == null || plan.Last == null)
        {
            return JobOutcome.Warning(new("RST-2015", [databaseName, run.Source.Id]));
        }

        IReadOnlyList<ManifestEntry> files = plan.Files;
        string point = Point(context, plan.Last);
        log.Info(new("RST-3010", ["1",
            plan.Differential == null ? "0" : "1", plan.Logs.Count.ToString(CultureInfo.InvariantCulture), point]),
            databaseName);
        foreach (ManifestEntry file in files)
        {
            log.Info(new("RST-3011", [BackupJob.TypeToken(KindOf(file.Type)), file.FileName, Point(context, file),
                Size.Format(file.SizeBytes)]), databaseName);
        }

        RestoreChainGap? gap = plan.Gap;
        // The gap is only logged here. It turns into the database's warning later in BuildOutcome,
        // after the checks have run.
        if (gap != null)
        {
            log.Warning(new("RST-3012", [gap.AfterFileName, gap.SkippedLogs.ToString(CultureInfo.InvariantCulture)]),
                databaseName);
        }

        string testName = RestoreTestName.Create(databaseName, context.Clock.GetUtcNow().UtcDateTime);
        // The name is stored before anything is restored, so the caller can drop a partly restored
        // database even when a later step throws.
        state.TestName = testName;
        log.Info(new("RST-3013", [testName]), databaseName);

        // a remote server has to see the staging files, so staging has to be a UNC path then
        string staging = StagingPaths.LocalFolder(_options, _services.Paths);
        // Staging needs a UNC path only when the SQL Server is remote to this machine; the rule is
        // decided by StagingRules.
        if (StagingRules.RequiresUnc(run.Server, _options.Staging, staging, Environment.MachineName))
        {
            throw new SdlException(new("BKP-1007", [run.Server.ServerName, staging]),
                $"SQL Server '{run.Server.ServerName}' (machine '{run.Server.MachineName}') is remote to "
                + $"'{Environment.MachineName}' but staging '{staging}' is not a UNC path.");
        }

        // staging on the agent: the .sdlb download and its decrypted .bak; the .bak is deleted after each
        // restore step, so it costs roughly the size of the largest storage point at a time
        BackupJob.EnsureStagingFolder(staging);

        // the moves and the logical file sizes, taken from the full backup; the later points are checked
        // against them before they are restored
        long restoredBytes = 0;
        IReadOnlyList<RestoreMove> fullMoves = [];
        // Logical file names are compared without regard to case, here and in the lookup of the
        // full backup's moves.
        Dictionary<string, long> sizes = new(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < files.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            ManifestEntry entry = files[index];
            BackupKind kind = KindOf(entry.Type);
            (string bakLocal, string bakSql) = await FetchAsync(run, item, database, entry, staging, index, token)
                .ConfigureAwait(false);
            try
            {
                IReadOnlyList<RestoreMove>? moves = null;
                // Only the full backup gets moves and the space check for the whole file set.
                // Later steps restore onto files that already exist.
                if (index == 0)
                {
                    moves = await PrepareMovesAsync(run, database, testName, bakSql, token).ConfigureAwait(false);
                    fullMoves = moves;
                    // The reported restored size is the full backup's file sizes. Growth from
                    // later points is not added.
                    restoredBytes = moves.Sum(m => m.SizeBytes);
                    foreach (RestoreMove move in moves)
                    {
                        sizes[move.LogicalName] = move.SizeBytes;
                    }
                }
                else
                {
                    await CheckGrowthAsync(run, database, entry, bakSql, fullMoves, sizes, token).ConfigureAwait(false);
                }

                string typeToken = BackupJob.TypeToken(kind);
                run.Progress.Step(BackupStep.Restore);
                log.Info(new("RST-3030", [typeToken, entry.FileName]), databaseName);
                Stopwatch restoreWatch = Stopwatch.StartNew();
                await run.Sql.RestoreAsync(
                    new(testName, bakSql, kind, index == files.Count - 1, moves), run.Progress.SqlPercent(),
                    token).ConfigureAwait(false);
                log.Info(new("RST-3031", [typeToken, DurationText.Format(restoreWatch.Elapsed)]), databaseName);
                moves = null;
            }
            finally
            {
                // Deleting the .bak after every step keeps staging at roughly one storage point at
                // a time.
                TryDelete(bakLocal);
            }
        }

        // --- DBCC CHECKDB ------------------------------------------------------------------------------------
        run.Progress.Step(BackupStep.CheckDb);
        log.Info(new("RST-3040"), databaseName);
        Stopwatch checkWatch = Stopwatch.StartNew();
        CheckDbResult check = await run.Sql.CheckDatabaseAsync(testName, token)
            .ConfigureAwait(false);
        if (!check.Clean)
        {
            foreach (string message in check.FirstMessages)
            {
                // The error messages shown are the first ones CHECKDB returned, not necessarily
                // all of them.
                log.Error(new("RST-3042", [message]), databaseName);
            }

            // ErrorCount is passed as the detail count, and no row-count verdict goes with a
            // failed CHECKDB.
            return JobOutcome.Failed(new("RST-2026", [databaseName, check.ErrorCount.ToString(CultureInfo.InvariantCulture)]))
                // a failed CheckDB is not a passed restore test
                with { Details = BackupCloudDetails.RestoreTest(check.ErrorCount, watch.Elapsed, null, files.Count) };
        }

        log.Info(new("RST-3041", [DurationText.Format(checkWatch.Elapsed)]), databaseName);

        // --- row counts of the restored copy against the backup ----------------------------------------------
        run.Progress.Step(BackupStep.Compare);
        RowCountVerdict verdict = await CompareRowCountsAsync(run, plan.Last, testName, databaseName, token)
            .ConfigureAwait(false);
        string duration = DurationText.Format(watch.Elapsed);
        JobOutcome outcome = BuildOutcome(databaseName, point, plan, verdict, restoredBytes, duration);
        // Only a fully passed database gets a proof record. Warnings and failures never reach the
        // proof notification.
        if (outcome.Status == JobStatus.Success)
        {
            state.Proof = new(databaseName, point, new("RST-2043", [verdict.Compared.ToString(CultureInfo.InvariantCulture)]), duration);
        }

        return outcome with { SizeBytes = restoredBytes, Details = BackupCloudDetails.RestoreTest(0, watch.Elapsed, verdict, files.Count) };
    }

    /// <summary>
    /// The outcome of one restored database and its row-count comparison. Missing has to win over differences.
    /// </summary>
    private static JobOutcome BuildOutcome(string database, string point, RestoreChainPlan plan,
        RowCountVerdict verdict, long restoredBytes, string duration)
    {
        string Count(int n) => n.ToString(CultureInfo.InvariantCulture);
        // A missing table is checked before the chain gap and before count differences. It is the
        // only row-count result that fails the database, so nothing milder may hide it.
        if (verdict.Kind == RowCountVerdictKind.MissingTable)
        {
            return JobOutcome.Failed(new("RST-2012", [database, ListMissing(verdict.Missing)]));
        }

        RestoreChainGap? gap = plan.Gap;
        // A gap in the log chain outranks count differences and snapshot problems. A restored
        // point that is not the newest one makes those counts misleading anyway.
        if (gap != null)
        {
            return JobOutcome.Warning(new("RST-2016", [database, point, gap.AfterFileName,
                Count(gap.SkippedLogs)]));
        }

        return verdict.Kind switch
        {
            RowCountVerdictKind.Different => JobOutcome.Warning(new("RST-2011", [database, point,
                Count(verdict.Differences.Count), ListDifferences(verdict.Differences)])),
            RowCountVerdictKind.SnapshotMissing => JobOutcome.Warning(new("RST-2013", [database, point])),
            RowCountVerdictKind.NotComparable => JobOutcome.Warning(new("RST-2014", [database, point])),
            _ => JobOutcome.Success(new("RST-2010", [database, point, Count(plan.Files.Count),
                plan.Differential == null ? "0" : "1", Count(plan.Logs.Count), Size.Format(restoredBytes),
                Count(verdict.Compared), duration])),
        };
    }

    /// <summary>'Schema.Table (backup -> restored)' entries for the notification; nulls are '-'.</summary>
    private static string ListDifferences(IReadOnlyList<RowCountMismatch> list) =>
        string.Join("; ", list.Take(RowCountPolicy.MaxListed).Select(m =>
            $"{m.Schema}.{m.Table} ({Cell(m.Expected)} -> {Cell(m.Actual)})"));

    private static string ListMissing(IReadOnlyList<RowCountMismatch> list) =>
        string.Join(", ", list.Take(RowCountPolicy.MaxListed).Select(m => $"{m.Schema}.{m.Table}"));

    /// <summary>
    /// A null count is shown as "-", for a table present on only one side.
    /// </summary>
    private static string Cell(long? rows) => rows?.ToString(CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// The restored row counts against those stored for the newest storage point. Missing or unreadable counts
    /// are a skip, never a failure - the restore alone is proof the data was restorable.
    /// </summary>
    private async Task<RowCountVerdict> CompareRowCountsAsync(Run run, ManifestEntry last,
        string testName, string database, CancellationToken token)
    {
        ExecutionLog log = run.Context.Log;
        log.Info(new("RST-3050", [last.FileName]), database);
        RowCountSnapshot restored;
        try
        {
            restored = await run.Sql.ReadRowCountsAsync(testName, token)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // the restore has been proven clean already; a broken system view must not turn that into a
            // restore-test failure, but it must not pass for a check that has been done either
            log.Warning(new("CORE-4020", [ex.GetType().Name + ": " + ex.Message]), database);
            log.Warning(new("RST-3055"), database);
            return RowCountVerdict.Skipped(RowCountVerdictKind.NotComparable);
        }

        // A missing stored snapshot is handed to the policy as null, which yields SnapshotMissing
        // rather than an exception.
        RowCountVerdict verdict = RowCountPolicy.Evaluate((await _services.RowCounts.ReadAsync(last.FileName, token)
            .ConfigureAwait(false))?.Snapshot, restored);
        switch (verdict.Kind)
        {
            case RowCountVerdictKind.SnapshotMissing:
                log.Warning(new("RST-3054", [last.FileName]), database);
                break;
            case RowCountVerdictKind.NotComparable:
                log.Warning(new("RST-3055"), database);
                break;
            default:
                // The figure logged combines differences and missing tables. The lists below are
                // capped at 10 entries each to keep the log short.
                log.Info(new("RST-3051", [verdict.Compared.ToString(CultureInfo.InvariantCulture),
                    (verdict.Differences.Count + verdict.Missing.Count).ToString(CultureInfo.InvariantCulture)]), database);
                foreach (RowCountMismatch missing in verdict.Missing.Take(RowCountPolicy.MaxListed))
                {
                    log.Error(new("RST-3053", [$"{missing.Schema}.{missing.Table}"]), database);
                }

                foreach (RowCountMismatch difference in verdict.Differences.Take(RowCountPolicy.MaxListed))
                {
                    log.Warning(new("RST-3052", [$"{difference.Schema}.{difference.Table}", Cell(difference.Expected),
                        Cell(difference.Actual)]), database);
                }

                break;
        }

        return verdict;
    }

    // === staging, restore steps, space ==========================================================================

    /// <summary>
    /// Reads the full backup's file list on the server, builds the moves into the target folders (see
    /// <see cref="RestorePaths.BuildMoves"/>) and checks the volumes before the first byte of the database is
    /// restored.
    /// </summary>
    private async Task<IReadOnlyList<RestoreMove>> PrepareMovesAsync(Run run, DatabaseInfo database,
        string testName, string bakSql, CancellationToken token)
    {
        IReadOnlyList<RestoreFileEntry> full = await run.Sql.ReadFileListAsync(bakSql, token)
            .ConfigureAwait(false);
        RestoreTargetFolders folders = await run.Sql.GetTargetFoldersAsync(token).ConfigureAwait(false);
        IReadOnlyList<RestoreMove> moves = RestorePaths.BuildMoves(full, folders, testName);
        await EnsureSpaceAsync(run, database, moves, token).ConfigureAwait(false);
        run.Context.Log.Info(new("RST-3032", [Size.Format(moves.Sum(m => m.SizeBytes))]), database.Name);
        return moves;
    }

    /// <summary>
    /// A later storage point can hold larger logical files than the full backup; the growth is checked against
    /// the volumes before the point is restored. A logical file the full backup does not know is an error
    /// rather than a guess.
    /// </summary>
    private async Task CheckGrowthAsync(Run run, DatabaseInfo database, ManifestEntry entry,
        string bakSql, IReadOnlyList<RestoreMove> fullMoves, Dictionary<string, long> sizes, CancellationToken token)
    {
        IReadOnlyList<RestoreFileEntry> grown = await run.Sql.ReadFileListAsync(bakSql, token)
            .ConfigureAwait(false);
        List<string> unknown = grown.Where(f => !sizes.ContainsKey(f.LogicalName)).Select(f => f.LogicalName).ToList();
        if (unknown.Count > 0)
        {
            string names = string.Join(", ", unknown);
            throw new SdlException(new("RST-2030", [database.Name, names]),
                $"'{entry.FileName}' contains logical file(s) {names} that the full backup does not have; "
                + "the restore would create them at their original path.");
        }

        List<RestoreMove> extended = [];
        foreach (RestoreFileEntry file in grown)
        {
            // The indexer cannot miss here, because any logical name unknown to the full backup
            // has already thrown above.
            long baseline = sizes[file.LogicalName];
            if (file.SizeBytes > baseline)
            {
                // the full backup's move already carries its own target folder and file name
                RestoreMove move = fullMoves.First(m => string.Equals(m.LogicalName, file.LogicalName, StringComparison.OrdinalIgnoreCase));
                // Only the growth beyond the largest size seen so far is checked, and the baseline
                // then moves up. Example: a 10 GB file that is 12 GB in the differential checks 2
                // GB. If a later log shows 13 GB, 1 GB is checked.
                extended.Add(move with { SizeBytes = file.SizeBytes - baseline });
                sizes[file.LogicalName] = file.SizeBytes;
            }
        }

        // Skipped when nothing grew, so a point that shrinks or keeps its files costs no extra
        // space query.
        if (extended.Count > 0)
        {
            run.Context.Log.Info(new("RST-3033", [entry.FileName, Size.Format(extended.Sum(m => m.SizeBytes))]),
                database.Name);
            await EnsureSpaceAsync(run, database, extended, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks the free space of the SQL Server volumes for the moves plus the reserve; when it cannot be
    /// determined the restore test does not go on.
    /// </summary>
    private async Task EnsureSpaceAsync(Run run, DatabaseInfo database,
        IReadOnlyList<RestoreMove> moves, CancellationToken token)
    {
        RestoreSpaceCheck space = await run.Sql.CheckSpaceAsync(moves, ReserveBytes, token).ConfigureAwait(false);
        if (space.FirstShort != null)
        {
            VolumeNeed need = space.FirstShort;
            // An unknown available size is shown as 0 in the user message. The technical message
            // keeps the raw value.
            throw new SdlException(new("RST-2023", [database.Name, need.Folder, Size.Format(need.RequiredBytes),
                Size.Format(need.AvailableBytes ?? 0)]),
                $"Restore test needs {need.RequiredBytes} bytes in '{need.Folder}', "
                    + $"{need.AvailableBytes} available.");
        }

        // Covers both false and null. A space check that could not be answered stops the test just
        // like one that found too little room.
        if (space.Sufficient is not true)
        {
            throw new SdlException(new("RST-2024", [database.Name]),
                "Free space of the SQL Server volumes could not be determined (sys.dm_os_volume_stats needs VIEW SERVER STATE); the restore test does not risk filling the disk.");
        }
    }

    /// <summary>
    /// Downloads one storage point into staging, checks its SHA-256 against the manifest and unpacks it to a .bak;
    /// returns the local path and the path the SQL Server reads it from (<see cref="StagingPaths.SqlServerFile"/>).
    /// </summary>
    private async Task<(string BakLocal, string BakSql)> FetchAsync(Run run, WorkItem item,
        DatabaseInfo database, ManifestEntry entry, string staging, int index, CancellationToken token)
    {
        ExecutionLog log = run.Context.Log;
        string databaseName = database.Name;

        // every step has to leave room for the download and its own unpacked .bak
        long needed = (entry.BakSizeBytes ?? checked(entry.SizeBytes * 4)) + entry.SizeBytes + ReserveBytes;
        long? free = _services.FreeSpace.GetAvailableBytes(staging);
        // A null free-space reading skips the check and the step goes on. Only a known, too-small
        // figure stops it.
        if (free is { } available && available < needed)
        {
            throw new SdlException(new("RST-2029", [databaseName, staging, Size.Format(needed), Size.Format(available)]),
                $"Staging '{staging}' has {available} bytes free; restoring '{entry.FileName}' needs ~{needed}.");
        }

        // RunId together with the chain index keeps the file names of each step and each run apart
        // in a shared staging folder.
        string stem = $"rt_{item.RunId:N}_{index}";
        string sdlb = Path.Combine(staging, stem + ".sdlb");
        string bakName = stem + ".bak";
        string bak = Path.Combine(staging, bakName);
        string bakSql = StagingPaths.SqlServerFile(_options, staging, bakName);
        // a crashed step can leave partials behind
        string[] leftovers = [sdlb, sdlb + ".partial", bak, bak + ".partial"];
        foreach (string leftover in leftovers)
        {
            await item.RegisterTempFileAsync(leftover, token).ConfigureAwait(false);
        }

        // Set just before the return, so any exception from the download, the hash check or the
        // unpack also removes the half-made .bak.
        bool kept = false;
        try
        {
            run.Progress.Step(BackupStep.Download);
            log.Info(new("RST-3020", [entry.FileName, run.Source.Id, Size.Format(entry.SizeBytes)]), databaseName);
            Stopwatch downloadWatch = Stopwatch.StartNew();
            // The hash is taken over the bytes as they are written, so the file is not read a
            // second time.
            string hash = await DownloadAsync(run, entry, sdlb, token).ConfigureAwait(false);
            // the manifest hash is of the package file; the download hash is of the same bytes
            if (string.IsNullOrWhiteSpace(entry.Sha256))
            {
                log.Warning(new("RST-3022", [entry.FileName]), databaseName);
            }
            else if (!string.Equals(hash, entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new SdlException(new("RST-2025", [databaseName, entry.FileName]),
                    $"SHA-256 of the downloaded '{entry.FileName}' is {hash}, the manifest says {entry.Sha256}.");
            }
            else
            {
                log.Info(new("RST-3021", [DurationText.Format(downloadWatch.Elapsed)]), databaseName);
            }

            run.Progress.Step(BackupStep.Decrypt);
            downloadWatch.Restart();
            long unpacked = await _services.Unpacker.UnpackAsync(sdlb, bak, token).ConfigureAwait(false);
            log.Info(new("RST-3023", [DurationText.Format(downloadWatch.Elapsed), Size.Format(unpacked)]), databaseName);

            kept = true;
            return (bak, bakSql);
        }
        finally
        {
            // The package is always deleted once it is unpacked. The .bak survives only on
            // success, because the caller restores from it and deletes it after that restore step.
            TryDelete(sdlb);
            TryDelete(sdlb + ".partial");
            TryDelete(bak + ".partial");
            if (!kept)
            {
                TryDelete(bak);
            }
        }
    }

    /// <summary>Copies the remote file to the local path, hashing what is written; returns the SHA-256 as lowercase hex.</summary>
    private static async Task<string> DownloadAsync(Run run, ManifestEntry entry, string local,
        CancellationToken token)
    {
        await using Stream remote = await run.Target.OpenReadAsync(entry.FileName, token).ConfigureAwait(false);
        await using FileStream output = new(local, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize,
            FileOptions.Asynchronous);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        IProgress<long> report = run.Progress.Bytes(entry.SizeBytes);
        byte[] buffer = new byte[BufferSize];
        long total = 0;
        int read;
        // A read of 0 bytes marks the end of the remote stream. Progress reports the running
        // total, not the chunk size.
        while ((read = await remote.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            total += read;
            report.Report(total);
        }

        // The flush surfaces write errors inside the try of the caller, before the file is
        // unpacked.
        await output.FlushAsync(token).ConfigureAwait(false);
        // Returns lowercase hex, which matches the manifest comparison.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Sends the proof records of the run as one notification; nothing is sent when no database produced one.
    /// </summary>
    private static async Task SendProofAsync(Run run)
    {
        if (run.Proofs.Count == 0)
        {
            // a respondence email for no checked database would only repeat the skip lines of the log
            return;
        }

        JobContext context = run.Context;
        EmailComposer composer = new(context.Catalog, () => context.Language, Environment.MachineName);
        List<LocalizedMessage> lines = [new("RST-2042")];
        lines.AddRange(run.Proofs.Select(p => new LocalizedMessage("RST-2040", [
            p.Database, p.Point, context.Catalog.Format(p.Counts, context.Language), p.Duration])));
        Notification notification = composer.Alert(NotificationKind.RestoreProof,
            new("RST-2041", [Environment.MachineName, run.Proofs.Count.ToString(CultureInfo.InvariantCulture)]), lines);
        // CancellationToken.None is used so proofs already earned are still sent after a timeout
        // or cancellation.
        await context.Notifier.SendAsync(notification, CancellationToken.None).ConfigureAwait(false);
        context.Log.Info(new("RST-3070", [run.Proofs.Count.ToString(CultureInfo.InvariantCulture)]));
    }

    /// <summary>The creation time of a storage point in the local time zone of the clock.</summary>
    private static string Point(JobContext context, ManifestEntry entry) =>
        TimeZoneInfo.ConvertTime(entry.CreatedUtc, context.Clock.LocalTimeZone).ToString("yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture);

    /// <summary>Defensive default for a backup type name from a manifest written by another version.</summary>
    private static BackupKind KindOf(BackupFileType type) => type switch
    {
        BackupFileType.Full => BackupKind.Full,
        BackupFileType.Diff => BackupKind.Differential,
        _ => BackupKind.Log,
    };

    /// <summary>Best effort delete; a leftover file is not worth a failed database.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The row-count proof record of one restored database (written to the notification).</summary>
    private sealed record ProofLine(string Database, string Point, LocalizedMessage Counts, string Duration);

    /// <summary>State of the database step: the test database and the proof record.</summary>
    private sealed class DbState
    {
        public string? TestName { get; set; }

        public ProofLine? Proof { get; set; }
    }

    /// <summary>Shared state of one run.</summary>
    private sealed class Run
    {
        public Run(
            JobContext context,
            ISqlBackupOperations sql,
            ServerInfo server,
            TargetOptions source,
            IBackupTarget target,
            BackupManifest manifest,
            BackupProgressReporter progress,
            CancellationTokenSource limit,
            CancellationToken outer)
        {
            Context = context;
            Sql = sql;
            Server = server;
            Source = source;
            Target = target;
            Manifest = manifest;
            Progress = progress;
            Limit = limit;
            Outer = outer;
        }

        public JobContext Context { get; }

        public ISqlBackupOperations Sql { get; }

        public ServerInfo Server { get; }

        public TargetOptions Source { get; }

        public IBackupTarget Target { get; }

        public BackupManifest Manifest { get; }

        public BackupProgressReporter Progress { get; }

        public CancellationTokenSource Limit { get; }

        public CancellationToken Outer { get; }

        public bool TimedOut { get; set; }

        public List<ProofLine> Proofs { get; } = [];
    }
}
