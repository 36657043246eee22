/*
 * Formats backup job data for display: the schedule, the retention, the databases, the targets and
 * the source machine. The text comes from Ui resource lookups. DescribeCron parses a cron line and
 * hands it to Describe, falling back to a custom wording. JobScheduleEditor calls DescribeCron for
 * its Summary, and When uses it for job lines, so both show the same schedule text. Join caps long
 * name lists with a count of the rest.
 */
using System.Globalization;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// Formats backup data for display - the schedule, the retention and the
/// databases in readable form.
/// Kept static so the lists and the editor describe things identically.
/// </summary>
public static class JobText
{
    public static string Describe(ScheduleSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // The time is always shown as invariant "HH:mm", whatever the UI culture is.
        var time = spec.Time.ToString("HH:mm", CultureInfo.InvariantCulture);

        // Patterns not named fall to the hourly wording. That wording gives the minute only when
        // it is not zero, so interval 6 at minute 30 uses Sched_EveryHoursAt with 6 and 30.
        return spec.Pattern switch
        {
            SchedulePattern.Daily => Ui.Format("Sched_Daily", time),
            SchedulePattern.Weekly => Ui.Format("Sched_Weekly", DayNames(spec.Days), time),
            SchedulePattern.Monthly => spec.DayOfMonth == 0
                ? Ui.Format("Sched_MonthlyLast", time)
                : Ui.Format("Sched_Monthly", spec.DayOfMonth, time),
            SchedulePattern.EveryMinutes => Ui.Format("Sched_EveryMinutes", spec.Interval),
            _ => spec.Time.Minute == 0
                    ? Ui.Format("Sched_EveryHours", spec.Interval)
                    : Ui.Format("Sched_EveryHoursAt", spec.Interval, spec.Time.Minute)
        };
    }

    /// <summary>
    /// A null or unparseable line is shown through Sched_Custom with the raw text, or an empty
    /// string for null.
    /// </summary>
    public static string DescribeCron(string? cron)
        => ScheduleSpec.TryParse(cron, out var spec) ? Describe(spec) : Ui.Format("Sched_Custom", cron ?? string.Empty);

    /// <summary>The schedule and the kind of a job in one line.</summary>
    public static string When(BackupJobOptions job)
        => Ui.Format("Backups_WhenFormat", DescribeCron(job.Schedule), KindText(job.Kind));

    /// <summary>
    /// The key comes from the enum name, so JobKind.Full looks up "Enum_BackupKind_Full".
    /// </summary>
    public static string KindText(JobKind kind) => Ui.Get($"Enum_BackupKind_{kind}");

    public static string Retention(RetentionPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var parts = new List<string>();
        // Only positive counts appear, in day, week, month order. If all are zero or less, the
        // result is an empty string.
        if (policy.Daily > 0) parts.Add(Ui.Format("Retention_Days", policy.Daily));
        if (policy.Weekly > 0) parts.Add(Ui.Format("Retention_Weeks", policy.Weekly));
        if (policy.Monthly > 0) parts.Add(Ui.Format("Retention_Months", policy.Monthly));
        return string.Join(", ", parts);
    }

    public static string Databases(DatabaseSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // With all user databases selected, only the number of exclusions is shown, never their
        // names.
        if (selection.AllUserDatabases)
        {
            return selection.Exclude.Count == 0
                ? Ui.Get("Backups_AllDatabases")
                : Ui.Format("Backups_AllDatabasesExcept", selection.Exclude.Count);
        }

        // Included names are sorted case-insensitively and capped at three.
        return Join(selection.Include.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), 3);
    }

    /// <summary>
    /// An empty target list means the job uses every target.
    /// </summary>
    public static string Targets(BackupJobOptions job)
        => job.TargetIds.Count == 0 ? Ui.Get("Backups_AllTargets") : Join(job.TargetIds, 3);

    /// <summary>The machine a job reads from - the remote when it reads through one.</summary>
    public static string SourceTarget(BackupOptions options, BackupJobOptions job)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(job);

        // An explicitly set source wins and is shown trimmed. Otherwise ResolveSourceTarget picks
        // one, and a null result gives Backups_NoSource.
        if (!string.IsNullOrWhiteSpace(job.SourceTargetId))
        {
            return Ui.Format("Backups_ReadsFrom", job.SourceTargetId.Trim());
        }

        var local = job.ResolveSourceTarget(options);
        return local is null ? Ui.Get("Backups_NoSource") : Ui.Format("Backups_ReadsFromAuto", local.Id);
    }

    public static string Join(IEnumerable<string> names, int max)
    {
        // The list is built once so the input is enumerated only once for both the head and the
        // count.
        var list = names.ToList();
        var head = string.Join(", ", list.Take(max));
        // With five names and max 3, the first three are joined and Backups_More adds 2. Three or
        // fewer names return just the joined head.
        return list.Count <= max ? head : Ui.Format("Backups_More", head, list.Count - max);
    }

    private static string DayNames(IEnumerable<DayOfWeek> days)
    {
        // Monday first, however the engine stored them.
        var order = new[]
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        };

        // The set removes duplicates, and the order comes from the Monday-first array, not from
        // the input.
        var set = days.ToHashSet();
        return string.Join(", ", order.Where(set.Contains)
            .Select(d => Ui.Culture.DateTimeFormat.GetAbbreviatedDayName(d)));
    }
}
