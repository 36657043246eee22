using Cronos;
using VelleTor.Backup.Sql;
using VelleTor.Core;
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;
using VelleTor.Core.Notifications;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Watches for broken backup chains. A database's newest full (or log) backup can be older than its job's
/// schedule gap plus the configured margin. That database then gets one warning, which comes again only
/// after a backup of that kind has caught up. When several jobs cover a database, the shortest gap per kind
/// counts.
/// </summary>
internal sealed class WatchdogJob : IJob
{
    private readonly BackupOptions options;
    private readonly BackupServices services;

    public WatchdogJob(BackupOptions options, BackupServices services)
    {
        this.options = options;
        this.services = services;
    }

    public async Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Only enabled full and log jobs set an age obligation; differential and restore-test jobs
        // are never watched.
        var watched = options.Jobs
            .Where(j => j is { Enabled: true, Kind: JobKind.Full or JobKind.Log })
            .ToList();

        // The free plan backs up ONE database, so the other databases' chains may break and a warning
        // about them would be wrong. Only the jobs that run within the plan are watched.
        var freePlan = services.License?.Current.FreeLimitsApply("backup") == true;
        if (freePlan)
        {
            // Jobs outside the free plan are dropped first, so an empty result below means nothing
            // at all is watched.
            var runs = BackupJobRules.FreePlanJobIds(options, services.ProtectedJobs?.Ids);
            watched.RemoveAll(j => !runs.Contains(j.Id));
        }

        // With no watched job there is nothing to check, so no connection is opened and the state
        // is left as it is.
        if (watched.Count == 0)
            return;

        var now = context.Clock.GetUtcNow();
        var zone = context.Clock.LocalTimeZone;

        IReadOnlyList<WatchedDatabase> databases;
        try
        {
            // Each run gets a new connection, and the list of databases comes live from the instance.
            var sql = services.CreateSql(options);

            // The probe comes first so that an unreachable instance throws before any selection
            // and falls into the state-based path.
            await sql.ProbeAsync(cancellationToken).ConfigureAwait(false);

            // Names are matched ignoring case, so a database listed by two jobs with different
            // casing becomes one entry.
            var map = new Dictionary<string, WatchedDatabase>(StringComparer.OrdinalIgnoreCase);
            foreach (var job in watched)
            {
                var selection = await sql.SelectAsync(job.Databases, cancellationToken).ConfigureAwait(false);
                foreach (var database in selection.Selected)
                    Add(map, database.Name, database.RecoveryModel, job, now, zone);
            }

            // Databases that no watched job selects never enter the map, so they are never
            // checked.
            databases = [.. map.Values];
        }
        catch (SdlException)
        {
            // Instance down: the list comes from the state (the databases seen so far). The recovery model is
            // unknown, so there is no log obligation, but a full backup is still due.
            var known = await services.State
                .ReadAsync(s => s.Databases.Keys.ToList(), cancellationToken)
                .ConfigureAwait(false);

            // Here only databases already in the state are checked; one never seen before stays
            // unchecked until the instance answers.
            var map = new Dictionary<string, WatchedDatabase>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in known)
            foreach (var job in watched.Where(j => Covers(j.Databases, name)))
                Add(map, name, model: null, job, now, zone);

            databases = [.. map.Values];
        }

        // The state is updated BEFORE the alerts go out, so that an alert is not sent twice, and a notifier
        // that is down does not undo the update.
        var alerts = await services.State
            .UpdateAsync(state => Evaluate(state, databases, options, now, zone), cancellationToken)
            .ConfigureAwait(false);

        if (alerts.Count == 0)
            return;

        // Each alert is saved as its own warning work item, under the database's name.
        foreach (var (jobId, message) in alerts)
            await context.RunWorkAsync(jobId, (_, _) => Task.FromResult(JobOutcome.Warning(message)), cancellationToken)
                .ConfigureAwait(false);

        // Every alert goes into one e-mail rather than one e-mail per database.
        var notification = new EmailComposer(context.Catalog, () => context.Language, Environment.MachineName)
            .Alert(
                NotificationKind.Late,
                new LocalizedMessage("BKP-3002", Environment.MachineName),
                alerts.Select(a => a.Message).ToList());

        // The send is not cancellable, so a stop request that arrives after the state update
        // cannot drop alerts that are already recorded as sent.
        await context.Notifier.SendAsync(notification, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Records one job's schedule gap for a database; when several jobs cover it, the SHORTEST gap per kind is kept.</summary>
    private static void Add(
        Dictionary<string, WatchedDatabase> map, string name, RecoveryModel? model, BackupJobOptions job,
        DateTimeOffset now, TimeZoneInfo zone)
    {
        // A null gap means the schedule gives no usable interval; Pick then keeps the existing
        // gap, so such a job adds no obligation.
        var gap = ScheduleGap.Longest(job.Schedule, zone, now);

        // Worked example: with gaps of 24h and 6h for the same kind, 6h is kept; with a null gap
        // and 6h, 6h is kept.
        TimeSpan? Pick(TimeSpan? existing) =>
            gap is null ? existing : existing is null || gap < existing ? gap : existing;

        map.TryGetValue(name, out var found);
        found ??= new WatchedDatabase(name, model);

        // A log job's gap goes to LogGap; only Full jobs reach this point as the other kind.
        map[name] = job.Kind == JobKind.Full
            ? found with { FullGap = Pick(found.FullGap) }
            : found with { LogGap = Pick(found.LogGap) };
    }

    /// <summary>
    /// An exclusion always wins over AllUserDatabases and over an explicit inclusion.
    /// </summary>
    private static bool Covers(DatabaseSelection selection, string name) =>
        !selection.Exclude.Contains(name, StringComparer.OrdinalIgnoreCase)
        && (selection.AllUserDatabases || selection.Include.Contains(name, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The check itself, without I/O. It updates the state (first-seen time and the alert-once flags) and returns
    /// the alerts (BKP-3003/3004/3005). Each alert is keyed by the database's name.
    /// </summary>
    internal static List<(string JobId, LocalizedMessage Message)> Evaluate(
        BackupState state, IReadOnlyList<WatchedDatabase> databases, BackupOptions options,
        DateTimeOffset now, TimeZoneInfo zone)
    {
        var alerts = new List<(string, LocalizedMessage)>();

        foreach (var database in databases)
        {
            var db = state.For(database.Name);
            // First-seen is set only once, so a database with no recorded full is measured from
            // the first run that saw it, and a new database gets a full schedule cycle before it
            // warns.
            db.FirstSeenUtc ??= now;

            if (database.FullGap is { } fullGap)
            {
                var limit = FullLimit(options, fullGap);
                var reference = db.LastFullUtc ?? db.FirstSeenUtc.Value;

                // Any backup back within the limit resets the flag, so the next overdue spell
                // warns again.
                if (now - reference <= limit)
                    db.FullAlertSent = false;
                else if (!db.FullAlertSent)
                {
                    db.FullAlertSent = true;
                    // BKP-3005 covers a database that has never had a recorded full; BKP-3003
                    // covers a full that is too old. Hours are truncated, so a 30.5h limit prints
                    // as 30.
                    alerts.Add((database.Name, new(
                        db.LastFullUtc is null ? "BKP-3005" : "BKP-3003",
                        database.Name,
                        Local(reference, zone),
                        ((int)limit.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture))));
                }
            }

            // Logs are checked only for a known recovery model that has a log chain; SIMPLE has none. An unknown
            // model (instance down) stays silent: better nothing than a wrong alarm. The baseline is the newer
            // of the last log and the last full.
            if (database.LogGap is { } logGap && database.RecoveryModel is RecoveryModel.Full or RecoveryModel.BulkLogged)
            {
                var limit = LogLimit(options, logGap);
                // A newer full also restarts the log baseline.
                var reference = Max(db.LastLogUtc, db.LastFullUtc) ?? db.FirstSeenUtc.Value;

                // A database first seen after its last recorded backup is measured from when it was first seen.
                if (db.FirstSeenUtc is { } firstSeenUtc && reference < firstSeenUtc)
                    reference = firstSeenUtc;

                if (now - reference <= limit)
                    db.LogAlertSent = false;
                else if (!db.LogAlertSent)
                {
                    db.LogAlertSent = true;
                    // Minutes are truncated in the message, so a 90.5-minute limit prints as 90.
                    alerts.Add((database.Name, new(
                        "BKP-3004",
                        database.Name,
                        Local(reference, zone),
                        ((int)limit.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture))));
                }
            }
        }

        return alerts;
    }

    /// <summary>Limit for fulls: the schedule gap plus the configured maximum age less a day, one hour at least.</summary>
    internal static TimeSpan FullLimit(BackupOptions options, TimeSpan gap) =>
        gap + TimeSpan.FromHours(Math.Max(1, options.Alerts.FullMaxAgeHours - 24));

    /// <summary>
    /// Limit for logs: <c>log_max_age_minutes</c> (one minute at least), raised to three times the schedule gap
    /// when that is longer.
    /// </summary>
    internal static TimeSpan LogLimit(BackupOptions options, TimeSpan gap)
    {
        // A setting of zero or below is clamped to one minute.
        var setting = TimeSpan.FromMinutes(Math.Max(1, options.Alerts.LogMaxAgeMinutes));
        // Example: a 15-minute gap with a 30-minute setting gives 45 minutes; a 5-minute gap gives
        // 30 minutes.
        var scaled = gap * 3;

        return scaled > setting ? scaled : setting;
    }

    /// <summary>
    /// A null counts as older than any value; if both are null, the result is null.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null || a >= b ? a : b;

    /// <summary>
    /// The time is shown in the clock's local zone in a fixed invariant format, so the alert text
    /// does not depend on the UI culture.
    /// </summary>
    private static string Local(DateTimeOffset utc, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(utc, zone).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A tracked database: name, recovery model, shortest gap of its full job and of its log job (null = that kind isn't covered).</summary>
    internal sealed record WatchedDatabase(
        string Name,
        RecoveryModel? RecoveryModel,
        TimeSpan? FullGap = null,
        TimeSpan? LogGap = null);
}
