using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The data of the card that shows whether the server's backups actually restore.
/// The view only draws this.
///
/// <para>A restore test observed from the GUI says a test <i>completed</i> recently. A server that
/// has never had a test run shows neutral text, not a warning — there is nothing failing.</para>
///
/// <para>The freshness threshold lives here, once. Passive: building the card never starts a
/// test.</para>
/// </summary>
public sealed record RestoreTestCard(
    string StatusText,
    string Title,
    string Detail,
    StatusKind Kind,
    bool CanEnable)
{
    /// <summary>
    /// Success records of one run share one <c>FinishedUtc</c> (the runner stamps the run, not the
    /// file); a database a run did not reach keeps its own, older, stamp. The window that counts
    /// "this run" from a single database's record.
    /// </summary>
    internal static readonly TimeSpan SameRunWindow = TimeSpan.FromHours(12);

    public const int StaleAfterDays = 8; // a weekly schedule plus one day of slack

    public static RestoreTestCard Build(RestoreTestStatus status, BackupOptions options,
        DateTimeOffset nowUtc, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(options);

        List<BackupJobOptions> all = [.. options.Jobs.Where(j => j.Kind == JobKind.RestoreTest)];
        List<BackupJobOptions> enabled = [.. all.Where(j => j.Enabled)];
        var anyEnabled = enabled.Count > 0;

        var success = status.LastSuccess;
        // With no success yet the card stays neutral; CanEnable is true only when no restore test
        // job is enabled.
        if (success is null)
        {
            // A configured-but-stopped test is the ordinary starting state — say it is off, which is
            // neutral, rather than alarming.
            string detail = all.Count == 0 ? Ui.Get("Dashboard_RestoreTestNoJob")
                : !anyEnabled ? Ui.Get("Dashboard_RestoreTestOff")
                : Ui.Format("Dashboard_RestoreTestPending", Formats.LocalTime(Next(enabled, nowUtc, zone)));
            return new RestoreTestCard("–", Ui.Get("Dashboard_NoRestoreTest"),
                detail, StatusKind.None, !anyEnabled);
        }

        DateTimeOffset finished = success.Result.FinishedUtc;
        // A database counts as verified in this run if its own stamp is within SameRunWindow of
        // the newest success; a record from a run 13 hours earlier is left out.
        int verified = status.PerDatabase.Values.Count(s => s.Result.FinishedUtc >= finished - SameRunWindow);
        // Whole days, rounded down: finished 7 days 23 hours ago gives 7, which is not yet stale
        // at StaleAfterDays of 8.
        var days = (int)Math.Floor((nowUtc - finished).TotalDays);
        var stale = days >= StaleAfterDays;

        string line = Ui.Format("Dashboard_RestoreTestLine", Formats.LocalTime(finished), verified);
        // Staleness wins over every other detail, so a weekly test that stopped running still
        // shows its age even when jobs are enabled.
        string detailText = stale ? Ui.Format("Dashboard_RestoreTestStale", days)
            : !anyEnabled ? Ui.Get("Dashboard_RestoreTestOff")
            : Ui.Format("Dashboard_RestoreTestNext", Formats.LocalTime(Next(enabled, nowUtc, zone)));

        return new RestoreTestCard(Ui.Get(stale ? "Enum_JobStatus_Warning" : "Enum_JobStatus_Success"),
            line, detailText, stale ? StatusKind.Warning : StatusKind.Success, !anyEnabled);
    }

    /// <summary>
    /// Jobs with an invalid cron expression are skipped rather than thrown on; if none yields an
    /// occurrence the result is null. With no zone given, the schedule is read in the machine's
    /// local zone.
    /// </summary>
    private static DateTimeOffset? Next(IEnumerable<BackupJobOptions> jobs, DateTimeOffset nowUtc, TimeZoneInfo? zone) =>
        jobs.Where(j => ScheduleSpec.IsValidCron(j.Schedule))
            .Select(j => Cronos.CronExpression.Parse(j.Schedule)
                .GetNextOccurrence(nowUtc, zone ?? TimeZoneInfo.Local, inclusive: false))
            .Where(d => d.HasValue).OrderBy(d => d).FirstOrDefault();
}
