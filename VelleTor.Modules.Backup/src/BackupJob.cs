using System.Diagnostics;
using System.Globalization;
using System.Linq;
using VelleTor.Backup.Packaging;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core;
using VelleTor.Core.Jobs;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Notifications;
using VelleTor.Core.Results;

namespace VelleTor.Modules.Backup;

internal sealed class BackupJob : IJob
{
    private BackupOptions _options;
    private BackupJobOptions _job;
    private BackupServices _services;

    private readonly BackupKind kind;
    private readonly bool _demo;

    /// <summary>
    /// Job parameter that restricts a run to one database — set by the admin
    /// UI's Back Up Now so it backs up the selected database only. Absent on
    /// scheduled runs, which follow the job's selection.
    /// </summary>
    public const string DatabaseParameter = "database";

    // Set per run: row-count metadata can be incomplete on every database, and
    // repeating that note per database would say the same thing over and over.
    private bool _incompleteRowCountsNoted;

    public BackupJob(BackupOptions options, BackupJobOptions job, BackupServices services)
    {
        _options = options;
        _job = job;
        _services = services;
        kind = _job.Kind.ToBackupKind();
        _demo = OwnerUnlock.IsActive(_services.Paths.Root);
    }

    public BackupKind Kind => kind;
    public BackupJobOptions Job => _job;

    /// <summary>Job name for human-facing text; falls back to the id for an
    /// unnamed job.</summary>
    private string JobLabel => string.IsNullOrWhiteSpace(_job.Name) ? _job.Id : _job.Name.Trim();

    public async Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Subscribe first, then replay the tail, so lines logged before the reporter existed still
        // reach the progress file.
        _incompleteRowCountsNoted = false;

        // Progress is mirrored to the file the admin UI polls for the play-bar
        // — see BackupProgressReporter.
        var progress = new BackupProgressReporter(_services.ProgressFiles, _job,
            () => context.Clock.GetUtcNow());
        // Unsubscribing and clearing run even on failure or cancel, so the UI never shows a stale
        // progress bar.
        context.Log.LineAdded += progress.AddLine;
        foreach (var line in context.Log.Tail)
            progress.AddLine(line);

        try
        {
            await RunAsync(context, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Copy-only is used only for a scheduled full that stays full and only when a regular
            // full already exists; otherwise a full would reset the chain the diffs and logs
            // depend on.
            context.Log.LineAdded -= progress.AddLine;
            progress.Clear();
        }
    }

    private async Task RunAsync(JobContext context, BackupProgressReporter progress, CancellationToken cancellationToken)
    {
        // Resolved once for the run; a job without targets fails at once.
        var targets = _job.ResolveTargets(_options.Targets);
        if (targets.Count == 0)
        {
            await context.RunWorkAsync(null, (_, _) => Task.FromResult(JobOutcome.Failed(
                new LocalizedMessage("BKP-2006", JobLabel))), cancellationToken).ConfigureAwait(false);
            return;
        }

        var sql = _services.CreateSql(_options);
        var server = await sql.ProbeAsync(cancellationToken).ConfigureAwait(false);
        await LogEnvironmentAsync(context, sql, server, targets, cancellationToken).ConfigureAwait(false);

        // A run kicked off from the UI ("Back Up Now") names its database in a
        // job parameter and backs up only that one; scheduled runs name none
        // and follow the job's own selection.
        string? requested = context.Parameters.TryGetValue(DatabaseParameter, out var name)
                            && !string.IsNullOrWhiteSpace(name)
            ? name.Trim()
            : null;
        var selection = requested is null
            ? _job.Databases
            : new DatabaseSelection { AllUserDatabases = false, Include = [requested] };
        var candidates = await sql.SelectAsync(selection, cancellationToken).ConfigureAwait(false);

        // The skip-notice day follows the machine's own calendar.
        var now = context.Clock.GetUtcNow();
        var localToday = TimeZoneInfo.ConvertTime(now, context.Clock.LocalTimeZone);
        // The state update both tests and marks the day in one call, so a second run on the same
        // day sees the mark and stays silent.
        var today = localToday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (var skipped in candidates.Skipped)
        {
            // A scheduled log job runs often; one note per database per day is plenty.
            if (kind is BackupKind.Log && requested is null
                && !await ShouldNotifySkipAsync(skipped.Name, today, cancellationToken).ConfigureAwait(false))
                continue;

            await context.RunWorkAsync(skipped.Name, (_, _) => Task.FromResult(JobOutcome.Warning(skipped.Reason)),
                cancellationToken).ConfigureAwait(false);
        }

        var copyFailures = new List<JobResult>();
        int current = 0;
        foreach (var database in candidates.Selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress.Database(database.Name, ++current, candidates.Selected.Count);

            // A log cannot be taken in SIMPLE recovery (SQL-2001). A scheduled
            // run passes over such a database silently; a run that asked for
            // it by name gets a Warning.
            if (kind is BackupKind.Log && database.RecoveryModel == RecoveryModel.Simple)
            {
                if (requested is not null)
                    await context.RunWorkAsync(database.Name, (_, _) => Task.FromResult(
                        JobOutcome.Warning(new LocalizedMessage("SQL-2001", database.Name))),
                        cancellationToken).ConfigureAwait(false);
                continue;
            }

            // A scheduled diff right after a recent full adds nothing; skip it.
            if (kind is BackupKind.Differential && requested is null
                && await RecentFullAsync(database.Name, now, cancellationToken).ConfigureAwait(false))
                continue;

            // The day string uses the invariant culture and the local time zone, so the comparison
            // in ShouldNotifySkipAsync is an exact ordinal match on "yyyy-MM-dd".
            bool copyFailed = false;
            var result = await context.RunWorkAsync(database.Name, async (item, token) =>
            {
                var (outcome, failed) = await BackupDatabaseAsync(context, item, sql, server, database, targets, progress, token)
                    .ConfigureAwait(false);
                copyFailed = failed;
                return outcome;
            }, cancellationToken).ConfigureAwait(false);
            if (copyFailed)
                copyFailures.Add(result);
        }

        // One e-mail per run, not per database, naming the databases whose
        // copies did not reach every target.
        if (copyFailures.Count > 0)
        {
            var composer = new EmailComposer(context.Catalog, () => context.Language, Environment.MachineName);
            // The gb value is clamped at zero and widened to long before multiplying; for example
            // 10 gives 10 × 1024³ = 10,737,418,240 bytes, which would overflow int.
            await context.Notifier.SendAsync(composer.Alert(NotificationKind.Failure,
                    new LocalizedMessage("BKP-3001", Environment.MachineName),
                    [.. copyFailures.Select(r => new LocalizedMessage(r.MessageCode, r.MessageArgs))]),
                CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task LogEnvironmentAsync(JobContext context, ISqlBackupOperations sql, ServerInfo server,
        IReadOnlyList<TargetOptions> targets, CancellationToken cancellationToken)
    {
        var log = context.Log;
        log.Info(new LocalizedMessage("BKP-5001", server.ServerName, server.ProductVersion, server.Edition));

        var serviceAccount = await sql.GetServiceAccountAsync(cancellationToken).ConfigureAwait(false);
        log.Info(string.IsNullOrWhiteSpace(serviceAccount)
            ? new LocalizedMessage("BKP-5003")
            : new LocalizedMessage("BKP-5002", serviceAccount));

        // The agent runs as its own service account — keep them apart in the log.
        log.Info(new LocalizedMessage("BKP-5004", CurrentAccount()));

        var staging = StagingPaths.LocalFolder(_options, _services.Paths);
        var free = _services.FreeSpace.GetAvailableBytes(staging);
        log.Info(free is { } bytes
            ? new LocalizedMessage("BKP-5005", staging, Size.Format(bytes))
            : new LocalizedMessage("BKP-5006", staging));

        log.Info(!server.SupportsBackupCompression
            ? new LocalizedMessage("BKP-5009")
            : _options.UseSqlCompression
                ? new LocalizedMessage("BKP-5007")
                : new LocalizedMessage("BKP-5008"));

        log.Info(new LocalizedMessage("BKP-5010",
            string.Join(", ", targets.Select(t => t.Id))));
    }

    private static string CurrentAccount()
    {
        try
        {
            return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
            or InvalidOperationException or PlatformNotSupportedException)
        {
            // The ordinal set matches reason codes exactly, including case.
            return Environment.UserDomainName + @"\" + Environment.UserName;
        }
    }

    /// <summary>
    /// Backs up one database through the whole pipeline — SQL write, verify,
    /// package, upload, retention — writing the timings of each step into the
    /// run log.
    ///
    /// <para>The flag tells the caller that some, but not all, targets failed;
    /// the run collects those results for its e-mail.</para>
    /// </summary>
    private async Task<(JobOutcome Outcome, bool CopyFailed)> BackupDatabaseAsync(JobContext context, WorkItem item, ISqlBackupOperations sql,
        ServerInfo server, DatabaseInfo database, IReadOnlyList<TargetOptions> targets,
        BackupProgressReporter progress, CancellationToken token)
    {
        // copyFailed is set inside the delegate and read after it returns; if the delegate throws
        // it stays false and the result is not added to the mail.
        using var subjectLock = await context.AcquireSubjectLockAsync(database.Name, token).ConfigureAwait(false);
        var decision = await sql.InspectAsync(database, kind, token).ConfigureAwait(false);
        if (decision.Effective is not { } effective)
        {
            // Chain state is recorded with CancellationToken.None so that once a target holds the
            // file, a cancel cannot leave the state behind the uploaded copy.
            var reason = (decision.Reasons.Count > 0 ? decision.Reasons[0] : null)
                ?? new LocalizedMessage("SQL-2007", database.Name, database.StateDesc);
            return (JobOutcome.Warning(reason), false);
        }

        var log = context.Log;
        log.Info(new LocalizedMessage("BKP-5020", database.RecoveryModel.ToString()), database.Name);
        log.Info(new LocalizedMessage("BKP-5021", TypeToken(kind), TypeToken(effective)), database.Name);
        foreach (var reason in decision.Reasons)
        {
            log.Add(AttentionReasons.Contains(reason.Code) ? RunLogLevel.Warning : RunLogLevel.Info,
                reason, database.Name);
        }

        // A scheduled full is taken COPY_ONLY when a regular full already
        // exists; the run log says which way it went.
        bool scheduledFull = context.Trigger == RunTrigger.Scheduled && kind == BackupKind.Full
            && effective == BackupKind.Full;
        // The per-database lock is held for the whole pipeline and released when this method
        // returns.
        bool copyOnly = scheduledFull && !decision.NoRegularFull;
        var modeNote = !scheduledFull ? null
            : new LocalizedMessage(copyOnly ? "BKP-2007" : "BKP-2008");
        if (modeNote is not null)
            log.Info(modeNote, database.Name);

        var staging = StagingPaths.LocalFolder(_options, _services.Paths);
        if (StagingRules.RequiresUnc(server, _options.Staging, staging, Environment.MachineName))
            throw new SdlException(new LocalizedMessage("BKP-1007", server.ServerName, staging),
                $"SQL Server '{server.ServerName}' (machine '{server.MachineName}') is remote to "
                + $"'{Environment.MachineName}' but staging '{staging}' is not a UNC path.");

        EnsureStagingFolder(staging);
        var estimatedSize = await sql.EstimateAsync(database.Name, effective, token).ConfigureAwait(false);
        // Reserve headroom on top of the estimated backup size.
        int reserveGb = Math.Max(0, _options.Staging.ReserveFreeSpaceGb);
        // When free space cannot be read the check is skipped and the backup goes ahead.
        long reserve = reserveGb * 1024L * 1024L * 1024L;
        // Ticks modulo TicksPerSecond drops the sub-second part and keeps the offset; 12:00:05.730
        // becomes 12:00:05.000.
        if (_services.FreeSpace.GetAvailableBytes(staging) is { } free && free < estimatedSize + reserve)
            throw new SdlException(new LocalizedMessage("BKP-2101",
                    staging, database.Name, Size.Format(estimatedSize),
                    reserveGb.ToString(CultureInfo.InvariantCulture), Size.Format(free)),
                $"Staging '{staging}' has {free} bytes free; backup of '{database.Name}' "
                + $"needs ~{estimatedSize} + reserve {reserve}.");

        var created = TruncateToSeconds(context.Clock.GetUtcNow());
        var sdlbName = SdlFileName.Format(server.ServerName, database.Name, FileType(effective), created);
        // The flag is reset at the start of each run because the job object can outlive a run.
        var bakName = sdlbName[..^".sdlb".Length] + ".bak";

        var bakLocal = Path.Combine(staging, bakName);
        var bakSql = StagingPaths.SqlServerFile(_options, staging, bakName);
        var sdlbLocal = Path.Combine(staging, sdlbName);
        var partialLocal = sdlbLocal + ".partial";
        foreach (var file in new[] { bakLocal, sdlbLocal, partialLocal })
            // Through the work item so temp cleanup is tied to this attempt.
            await item.RegisterTempFileAsync(file, token).ConfigureAwait(false);

        try
        {
            var watch = Stopwatch.StartNew();

            progress.Step(BackupStep.SqlBackup);
            log.Info(new LocalizedMessage("BKP-5030"), database.Name);
            await DemoRampAsync(progress, token).ConfigureAwait(false);
            var run = await sql.BackupAsync(new BackupRequest(database.Name, effective, bakSql,
                    item.RunId, _options.UseSqlCompression, CopyOnly: copyOnly), progress.SqlPercent(), token)
                .ConfigureAwait(false);
            _services.Report(new BackupPhaseTiming(database.Name, effective, BackupPhase.SqlBackup, watch.Elapsed,
                run.BackupSet.CompressedBackupSizeBytes));
            log.Info(new LocalizedMessage("BKP-5031",
                DurationText.Format(watch.Elapsed), Size.Format(run.BackupSet.CompressedBackupSizeBytes)), database.Name);
            foreach (var note in run.Notes)
                log.Warning(note, database.Name);

            // Metadata only — a read failure never fails the backup.
            var rowCounts = await TryReadRowCountsAsync(log, sql, database.Name, token).ConfigureAwait(false);

            watch.Restart();
            progress.Step(BackupStep.Verify);
            log.Info(new LocalizedMessage("BKP-5032"), database.Name);
            await DemoRampAsync(progress, token).ConfigureAwait(false);
            await sql.VerifyAsync(bakSql, database.Name, progress.SqlPercent(), token).ConfigureAwait(false);
            _services.Report(new BackupPhaseTiming(database.Name, effective, BackupPhase.Verify, watch.Elapsed, 0));
            log.Info(new LocalizedMessage("BKP-5033", DurationText.Format(watch.Elapsed)), database.Name);

            // The staging path must be the same physical folder for SQL Server
            // and the agent — if not, the backup wrote elsewhere and nothing can
            // be packaged; stop with a clear cause.
            if (!File.Exists(bakLocal))
                throw new SdlException(new LocalizedMessage("BKP-2102", bakSql, bakLocal),
                    $"Backup file written by SQL Server at '{bakSql}' is not visible to the agent at '{bakLocal}'.");

            watch.Restart();
            progress.Step(BackupStep.Package);
            log.Info(new LocalizedMessage("BKP-5034"), database.Name);
            await DemoRampAsync(progress, token).ConfigureAwait(false);
            var bakSize = new FileInfo(bakLocal).Length;
            var package = await _services.Packager.PackageAsync(bakLocal, sdlbLocal, new SdlbMetadata
            {
                Database = database.Name,
                BackupType = TypeToken(effective),
                Server = server.ServerName,
                CreatedUtc = created.ToString("O", CultureInfo.InvariantCulture),
                OriginalFileName = bakName,
            }, progress.Bytes(bakSize), token).ConfigureAwait(false);
            // Registered temp files plus this finally block both clean up; TryDelete ignores a
            // missing file, so deleting twice is harmless.
            TryDelete(bakLocal);
            _services.Report(new BackupPhaseTiming(database.Name, effective, BackupPhase.Package, watch.Elapsed,
                package.OutputLength));
            log.Info(new LocalizedMessage("BKP-5035",
                DurationText.Format(watch.Elapsed), Size.Format(package.OutputLength)), database.Name);

            // A diff or log points at the file of the full it is based on.
            string? entryBase = effective == BackupKind.Full ? null
                : await _services.State.ReadAsync(state => state.Find(database.Name)?.FullFileName(
                    decision.BaseFullBackupSetUuid), token).ConfigureAwait(false);
            var entry = new ManifestEntry
            {
                FileName = sdlbName,
                Server = server.ServerName,
                Database = database.Name,
                Type = FileType(effective),
                CreatedUtc = created,
                SizeBytes = package.OutputLength,
                BakSizeBytes = bakSize,
                Sha256 = package.OutputSha256,
                BaseFullFileName = entryBase,
                FirstLsn = run.BackupSet.FirstLsn.ToString(CultureInfo.InvariantCulture),
                LastLsn = run.BackupSet.LastLsn.ToString(CultureInfo.InvariantCulture),
                JobId = _job.Id,
                CopyOnly = copyOnly,
            };

            watch.Restart();
            progress.Step(BackupStep.Upload);
            log.Info(new LocalizedMessage("BKP-5036",
                targets.Count.ToString(CultureInfo.InvariantCulture)), database.Name);
            await DemoRampAsync(progress, token).ConfigureAwait(false);
            var dispatch = await _services.Uploader.UploadAsync(new BackupUpload
            {
                LocalFile = sdlbLocal,
                Entry = entry,
                Retention = BackupJobs.RetentionFor(_options),
            }, targets, token).ConfigureAwait(false);
            _services.Report(new BackupPhaseTiming(database.Name, effective, BackupPhase.Upload, watch.Elapsed,
                package.OutputLength));
            LogDispatch(log, database.Name, dispatch);

            if (dispatch.AnySucceeded)
            {
                // The chain state is made durable once at least one target holds the file.
                await _services.State.RecordSuccessAsync(database.Name, effective, created,
                    run.BackupSet.BackupSetUuid, sdlbName, CancellationToken.None, copyOnly).ConfigureAwait(false);
                // Row counts are saved after the chain state; a failed side-file
                // write does not fail the run.
                if (rowCounts is not null)
                    await TrySaveRowCountsAsync(log, sdlbName, rowCounts, context.Clock.GetUtcNow(), database.Name, token).ConfigureAwait(false);
            }

            var (outcome, copyFailed) = BuildOutcome(context, database, effective, decision, run, package, dispatch, modeNote);
            return (outcome with { Details = BackupCloudDetails.Backup(effective, entry, bakSize, dispatch) }, copyFailed);
        }
        finally
        {
            TryDelete(bakLocal);
            TryDelete(sdlbLocal);
            TryDelete(partialLocal);
        }
    }

    /// <summary>
    /// Reads the database's per-table row counts for the index.
    /// A read error is <em>not</em> a backup error: it becomes a warning pair
    /// in the run log and returns null — the backup proceeds unchanged and
    /// simply gets no row counts for that set.
    /// </summary>
    private async Task<RowCountSnapshot?> TryReadRowCountsAsync(ExecutionLog log, ISqlBackupOperations sql,
        string database, CancellationToken token)
    {
        try
        {
            var snapshot = await sql.ReadRowCountsAsync(database, token).ConfigureAwait(false);
            if (!snapshot.Complete)
            {
                if (!_incompleteRowCountsNoted)
                {
                    _incompleteRowCountsNoted = true;
                    log.Info(new LocalizedMessage("BKP-5042"), database);
                }
            }
            else
            {
                log.Info(new LocalizedMessage("BKP-5040",
                    snapshot.Tables.Count.ToString(CultureInfo.InvariantCulture),
                    snapshot.TotalRows.ToString(CultureInfo.InvariantCulture)), database);
            }
            return snapshot;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            log.Warning(new LocalizedMessage("BKP-5041"), database);
            log.Warning(new LocalizedMessage("CORE-4020",
                exception.GetType().Name + ": " + exception.Message), database);
            return null;
        }
    }

    /// <summary>
    /// Saves the side file, but tolerates a write failure (the row counts are
    /// informational).
    /// </summary>
    private async Task TrySaveRowCountsAsync(ExecutionLog log, string sdlbName, RowCountSnapshot snapshot,
        DateTimeOffset takenUtc, string database, CancellationToken token)
    {
        try
        {
            await _services.RowCounts.WriteAsync(sdlbName, snapshot, takenUtc, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.Warning(new LocalizedMessage("BKP-5041"), database);
            log.Warning(new LocalizedMessage("CORE-4020",
                exception.GetType().Name + ": " + exception.Message), database);
        }
    }

    private static void LogDispatch(ExecutionLog log, string database, DispatchResult dispatch)
    {
        foreach (var attempt in dispatch.Targets)
        {
            var attempts = attempt.Attempts.ToString(CultureInfo.InvariantCulture);
            if (attempt.Status == TargetStatus.Failed)
            {
                log.Add(RunLogLevel.Warning, new LocalizedMessage("BKP-5038",
                    attempt.TargetId, attempts, DurationText.Format(attempt.Duration)), database);
                log.Error(attempt.Message, database);
                if (!string.IsNullOrWhiteSpace(attempt.TechnicalDetail))
                    log.Error(new LocalizedMessage("CORE-4020", attempt.TechnicalDetail), database);
                // A requested database is checked only when it is named, and whitespace-only
                // values count as no request.
                continue;
            }
            log.Info(new LocalizedMessage("BKP-5037",
                attempt.TargetId, DurationText.Format(attempt.Duration), attempts), database);
            foreach (var warning in attempt.Warnings)
                log.Warning(warning, database);
            if (!string.IsNullOrWhiteSpace(attempt.TechnicalDetail))
                log.Warning(new LocalizedMessage("CORE-4020", attempt.TechnicalDetail), database);
            log.Info(new LocalizedMessage("BKP-5039",
                attempt.TargetId, attempt.DeletedFiles.Count.ToString(CultureInfo.InvariantCulture)), database);
        }
    }

    /// <summary>Time each step's progress ramp takes while the owner unlock
    /// is active.</summary>
    private static readonly TimeSpan DemoStepDuration = TimeSpan.FromSeconds(5);
    private async Task DemoRampAsync(BackupProgressReporter progress, CancellationToken token)
    {
        if (!_demo)
            return;
        // The cancel exception is excluded from the filter so a cancel still stops the run instead
        // of being logged as a row-count failure.
        var delay = DemoStepDuration / 20d;
        for (int i = 1; i <= 20; i++)
        {
            token.ThrowIfCancellationRequested();
            progress.Percent(i * 100 / 20);
            await Task.Delay(delay, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creates the staging folder and proves it is writable and readable with
    /// a probe file; a failure is a plain "could not create staging folder"
    /// run failure.
    /// </summary>
    internal static void EnsureStagingFolder(string staging)
    {
        try
        {
            Directory.CreateDirectory(staging);
            // Prove the folder is actually usable before any backup runs — the
            // service account may lack rights (UnauthorizedAccessException)
            // or the share may reject writes (IOException) even though the path
            // string itself was accepted.
            string probe = Path.Combine(staging, "sdl-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(probe, [0]);
            try { File.ReadAllBytes(probe); }
            finally { File.Delete(probe); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            throw new SdlException(new LocalizedMessage("BKP-2103",
                    staging, exception.Message),
                $"Cannot create staging folder '{staging}': {exception.GetType().Name}: {exception.Message}", exception);
        }
    }

    /// <returns>
    /// The database's outcome and whether some, but not all, targets failed.
    /// </returns>
    private (JobOutcome Outcome, bool CopyFailed) BuildOutcome(JobContext context, DatabaseInfo database, BackupKind effective,
        BackupChainDecision decision, BackupRunResult run, SdlbWriteResult package,
        DispatchResult dispatch, LocalizedMessage? modeNote)
    {
        var notes = new List<LocalizedMessage>(decision.Reasons);
        notes.AddRange(run.Notes);
        if (modeNote is not null)
            notes.Add(modeNote);
        // The ramp advances 5 percent every 250 ms: 20 steps across the 5 s step duration.
        if (effective == BackupKind.Full
            && _options.Jobs.Any(j => j != null && j.Enabled && j.Kind == JobKind.Log)
            && database.RecoveryModel == RecoveryModel.Simple)
            notes.Add(new LocalizedMessage("SQL-2001", database.Name));

        // Transport warnings are a detail of the sentence.
        var transportWarnings = dispatch.Targets.SelectMany(t => t.Warnings).ToList();
        notes.AddRange(transportWarnings);
        string suffix = notes.Count == 0 ? string.Empty
            : " " + string.Join(" ", notes.Select(m => context.Catalog.Format(m, context.Language)));

        int total = dispatch.Targets.Count;
        // Full success still becomes a Warning when there are transport warnings or an attention
        // reason, so those runs stand out from clean ones.
        int succeeded = dispatch.Targets.Count(t => t.Status != TargetStatus.Failed);
        var failedLines = string.Join(" ", dispatch.FailedTargets.Select(t => context.Catalog.Format(t.Message, context.Language)));
        // Falls back to the job's name when no target reported a message.
        if (string.IsNullOrWhiteSpace(failedLines))
            failedLines = context.Catalog.Format(
                new LocalizedMessage("BKP-2006", JobLabel), context.Language);
        var size = Size.Format(package.OutputLength);

        JobOutcome outcome;
        // Some targets failing while others succeeded is a warning, not a
        // failure; the flag lets the run mention it in its e-mail.
        bool copyFailed = false;
        if (succeeded == 0)
            outcome = JobOutcome.Failed(new LocalizedMessage("BKP-2005", database.Name, failedLines));
        else if (succeeded < total)
        {
            copyFailed = true;
            outcome = JobOutcome.Warning(new LocalizedMessage("BKP-2004",
                    database.Name, size, succeeded.ToString(CultureInfo.InvariantCulture),
                    total.ToString(CultureInfo.InvariantCulture), failedLines, suffix));
        }
        else
        {
            var message = new LocalizedMessage(effective switch
            {
                BackupKind.Full => "BKP-2001",
                BackupKind.Differential => "BKP-2002",
                _ => "BKP-2003",
            }, database.Name, size, total.ToString(CultureInfo.InvariantCulture), suffix);
            // A full on a SIMPLE database gets a note when any enabled log job exists, since that
            // log job cannot back it up.
            outcome = transportWarnings.Count > 0
                || decision.Reasons.Any(r => AttentionReasons.Contains(r.Code))
                    ? JobOutcome.Warning(message)
                    : JobOutcome.Success(message);
        }

        return (outcome with { SizeBytes = package.OutputLength, Checksum = package.OutputSha256 }, copyFailed);
    }

    /// <summary>
    /// True when this database's last full backup is younger than
    /// <see cref="DiffAfterFullGap"/>.
    /// </summary>
    private async Task<bool> RecentFullAsync(string database, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var last = await _services.State.ReadAsync(state => state.Find(database)?.LastFullUtc, cancellationToken).ConfigureAwait(false);
        return last is { } utc && now - utc < DiffAfterFullGap;
    }

    /// <summary>
    /// True when this skipped database has not been reported today yet — and
    /// marks the day, so each skip is reported once per database per day.
    /// </summary>
    private Task<bool> ShouldNotifySkipAsync(string database, string today, CancellationToken cancellationToken)
    {
        // A target counts as succeeded for any status other than Failed, so statuses with warnings
        // still count toward the total.
        return _services.State.UpdateAsync(state =>
        {
            var db = state.For(database);
            if (string.Equals(db.LastSkipNoticeDate, today, StringComparison.Ordinal))
                return false;
            db.LastSkipNoticeDate = today;
            return true;
        }, cancellationToken);
    }

    internal static string TypeToken(BackupKind kind) => kind switch
    {
        BackupKind.Full => "FULL",
        BackupKind.Differential => "DIFF",
        _ => "LOG",
    };

    internal static BackupFileType FileType(BackupKind kind) => kind switch
    {
        BackupKind.Full => BackupFileType.Full,
        BackupKind.Differential => BackupFileType.Diff,
        _ => BackupFileType.Log,
    };

    /// <summary>
    /// File-name timestamp granularity is whole seconds; truncate so the
    /// manifest timestamp and the one parsed back from the .sdlb name are equal.
    /// </summary>
    private static DateTimeOffset TruncateToSeconds(DateTimeOffset value)
        => new(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Offset);

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    // A scheduled diff is skipped while the last full is younger than this.
    internal static readonly TimeSpan DiffAfterFullGap = TimeSpan.FromHours(1);

    /// <summary>
    /// A failed target logs its message and stops there; its retention line is only written for
    /// targets that hold the file.
    /// </summary>
    private static readonly HashSet<string> AttentionReasons = new(StringComparer.Ordinal)
    {
        "SQL-2003",
        "SQL-2004",
        "SQL-2017",
    };
}
