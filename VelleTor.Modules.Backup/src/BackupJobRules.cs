using System.Globalization;
using System.Text;
using VelleTor.Backup.Sql;
using VelleTor.Core.Localization;

namespace VelleTor.Modules.Backup;

/// <summary>
/// The rules a job and the configuration around it keep. The service judges each job it
/// schedules by <see cref="Errors"/>, and the admin UI judges each job it saves by the same
/// rule, so the dialog cannot let through a job the service would discard.
/// </summary>
public static class BackupJobRules
{
    /// <summary>
    /// What keeps <paramref name="job"/> from being scheduled: an invalid id, schedule or
    /// retention, or a restore-test time limit outside 15–1440 minutes. The first argument of each
    /// message is the job's id or label.
    /// </summary>
    public static IReadOnlyList<LocalizedMessage> Errors(BackupOptions options, BackupJobOptions job)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(job);
        var label = Label(job);
        var errors = new List<LocalizedMessage>();
        if (!BackupJobOptions.IsValidId(job.Id))
            errors.Add(new LocalizedMessage("BKP-1008", job.Id ?? string.Empty));
        if (!ScheduleSpec.IsValidCron(job.Schedule))
            errors.Add(new LocalizedMessage("BKP-1014", label, job.Schedule ?? string.Empty));
        if (job.Kind.IsBackup() && job.Retention?.IsValid() != true)
            errors.Add(new LocalizedMessage("BKP-1015", label));
        if (job.Kind == JobKind.RestoreTest && job.MaxDurationMinutes is { } minutes
            && minutes is < BackupJobOptions.MinMaxDurationMinutes or > BackupJobOptions.MaxMaxDurationMinutes)
            errors.Add(new LocalizedMessage("RST-1002", label, minutes.ToString(CultureInfo.InvariantCulture)));
        return errors;
    }

    /// <summary>
    /// Advice on the enabled jobs, each led by the job's label: a job that selects no database
    /// (BKP-1001); a log job over databases in SIMPLE recovery, when the databases are
    /// <paramref name="known"/> (BKP-1020); a differential or log job with no enabled full job
    /// (BKP-1022) or sending to a target no enabled full job sends to (BKP-1021).
    /// </summary>
    public static IEnumerable<LocalizedMessage> Warnings(BackupOptions options, IReadOnlyList<DatabaseInfo>? known)
    {
        ArgumentNullException.ThrowIfNull(options);
        var enabled = options.Jobs.Where(j => j is { Enabled: true }).ToList();
        var fulls = enabled.Where(j => j.Kind == JobKind.Full).ToList();
        var fullTargets = fulls.SelectMany(j => j.ResolveTargets(options.Targets)).Select(t => t.Id)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var job in enabled)
        {
            var label = Label(job);
            if (job.Kind.IsBackup() && !job.Databases.AllUserDatabases && job.Databases.Include.Count == 0)
                yield return new LocalizedMessage("BKP-1001", label);

            if (job.Kind == JobKind.Log && known is not null)
            {
                var simple = DatabaseSelector.Select(known, job.Databases).Selected
                    .Where(d => d.RecoveryModel == RecoveryModel.Simple)
                    .Select(d => d.Name)
                    .ToList();
                if (simple.Count > 0)
                    yield return new LocalizedMessage("BKP-1020", label, string.Join(", ", simple));
            }

            if (job.Kind is not (JobKind.Differential or JobKind.Log))
                continue;
            // A differential or log restores only on top of a full: with no full job there is
            // nothing to name a target by.
            if (fulls.Count == 0)
            {
                yield return new LocalizedMessage("BKP-1022", label);
                continue;
            }

            foreach (var target in job.ResolveTargets(options.Targets).Where(t => !fullTargets.Contains(t.Id)))
                yield return new LocalizedMessage("BKP-1021", label, target.Id);
        }
    }

    /// <summary>The labels of the enabled backup jobs that resolve to no enabled target; such a job fails each run (BKP-2006).</summary>
    public static IReadOnlyList<string> JobsWithoutTarget(BackupOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return options.Jobs
            .Where(j => j is { Enabled: true } && j.Kind.IsBackup() && j.ResolveTargets(options.Targets).Count == 0)
            .Select(Label)
            .ToList();
    }

    /// <summary>
    /// The backup jobs that keep running under the free plan's limits: those an upgrade protected
    /// (<see cref="ProtectedJobStore"/>), and those that back up the one database the free plan
    /// covers — the database of the first job, in configuration order, that selects exactly one.
    /// </summary>
    public static IReadOnlySet<string> FreePlanJobIds(BackupOptions options, IReadOnlySet<string>? protectedIds)
    {
        ArgumentNullException.ThrowIfNull(options);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        string? database = null;
        foreach (var job in options.Jobs.Where(j => j is not null && j.Kind.IsBackup()))
        {
            if (protectedIds?.Contains(job.Id) == true)
            {
                ids.Add(job.Id);
                continue;
            }

            if (job.Databases is { AllUserDatabases: false, Include: [var only] })
            {
                database ??= only;
                if (string.Equals(only, database, StringComparison.OrdinalIgnoreCase))
                    ids.Add(job.Id);
            }
        }

        return ids;
    }

    /// <summary>
    /// A valid job id made from <paramref name="name"/>: lower-case letters and digits with
    /// dashes between words, at most <see cref="BackupJobOptions.MaxIdLength"/> characters, and
    /// numbered (<c>-2</c>, <c>-3</c>, …) while it is taken or reserved.
    /// </summary>
    public static string NewJobId(string name, IEnumerable<string> used)
    {
        ArgumentNullException.ThrowIfNull(used);
        var taken = used.Where(id => id is not null).ToHashSet(StringComparer.Ordinal);

        // Accents are dropped ("Günlük" → "gunluk"); every other run of characters becomes one dash.
        var text = new StringBuilder();
        foreach (var c in (name ?? string.Empty).Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c))
                text.Append(c);
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark
                     && text.Length > 0 && text[^1] != '-')
                text.Append('-');
        }

        var stem = text.ToString().Trim('-');
        if (stem.Length == 0)
            stem = "job";
        if (stem.Length > BackupJobOptions.MaxIdLength)
            stem = stem[..BackupJobOptions.MaxIdLength].TrimEnd('-');

        var id = stem;
        for (int number = 2; taken.Contains(id) || !BackupJobOptions.IsValidId(id); number++)
        {
            var suffix = "-" + number.ToString(CultureInfo.InvariantCulture);
            id = stem[..Math.Min(stem.Length, BackupJobOptions.MaxIdLength - suffix.Length)].TrimEnd('-') + suffix;
        }

        return id;
    }

    /// <summary>The job's name for messages; its id when it has none.</summary>
    private static string Label(BackupJobOptions job) =>
        string.IsNullOrWhiteSpace(job.Name) ? job.Id : job.Name.Trim();
}
