using System.Globalization;

namespace VelleTor.Backup.Targets;

/// <summary>
/// The grandfather-father-son retention plan — the pure half, without IO: given the
/// manifest entries, the files still standing in the repo and an instant, it computes which
/// backups leave.
/// </summary>
/// <remarks>
/// <para>
/// <b>Aging.</b> Per database and job, a FULL is kept when it is the first FULL of a day within
/// the <see cref="RetentionPolicy.Daily"/> most recent days, of a week (Monday-based) within the
/// <see cref="RetentionPolicy.Weekly"/> most recent weeks, or of a month within the
/// <see cref="RetentionPolicy.Monthly"/> most recent months. A component of zero or less is off.
/// A backup without a policy is always kept.
/// </para>
/// <para>
/// <b>Special rules.</b> The database's newest FULL and the newest FULL of every job are always
/// kept. DIFFs and logs are kept while they lie within the shortest active window.
/// </para>
/// <para>
/// <b>Chains.</b> The newest real (not copy-only) FULL keeps its latest DIFF and all logs after
/// it. Every kept DIFF or log keeps its base FULL, and every kept log keeps the logs back to the
/// latest kept FULL or DIFF before it.
/// </para>
/// <para>
/// <b>Dates ahead of the plan.</b> A backup whose local date lies after the plan's date is never
/// aged.
/// </para>
/// </remarks>
public static class RetentionPlanner
{
    /// <summary>
    /// Computes the retention plan with one <paramref name="policy"/> for all entries. Convenience
    /// overload; <see cref="Plan(IEnumerable{ManifestEntry},IEnumerable{string},Func{ManifestEntry,RetentionPolicy},DateTimeOffset,TimeZoneInfo)"/> is
    /// the actual algorithm, with per-entry policies.
    /// </summary>
    public static RetentionPlan Plan(
        IEnumerable<ManifestEntry> manifest,
        IEnumerable<string> existingFiles,
        RetentionPolicy policy,
        DateTimeOffset now,
        TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(policy);
        return Plan(manifest, existingFiles, _ => policy, now, zone);
    }

    /// <summary>
    /// Computes the retention plan. The aging runs per database — the key is the pair
    /// (server, database) of the file name — with <paramref name="policyFor"/> delivering the
    /// policy per manifest entry. <paramref name="zone"/> defines the local calendar day.
    /// </summary>
    /// <param name="manifest">All manifest entries of the repo.</param>
    /// <param name="existingFiles">The file names currently in the repo.</param>
    /// <param name="policyFor">The applicable retention policy per manifest entry.</param>
    /// <param name="now">Planning instant.</param>
    /// <param name="zone">The configured time zone.</param>
    /// <returns>The files to delete and the outdated manifest entries whose files are gone.</returns>
    public static RetentionPlan Plan(
        IEnumerable<ManifestEntry> manifest,
        IEnumerable<string> existingFiles,
        Func<ManifestEntry, RetentionPolicy> policyFor,
        DateTimeOffset now,
        TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(existingFiles);
        ArgumentNullException.ThrowIfNull(policyFor);
        ArgumentNullException.ThrowIfNull(zone);

        // Names are compared ordinally, and the same comparison is used for the manifest entries.
        var existing = existingFiles.ToHashSet(StringComparer.Ordinal);
        var today = LocalDate(now, zone);

        // Parseable manifest entries present in the repo (duplicate names: the first entry with
        // the name wins).
        var candidates = new List<Candidate>();
        var outdated = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in manifest)
        {
            // Entries are skipped when null, when their name was already seen, when the name does
            // not parse, or when the parsed type disagrees with the manifest type. A skipped entry
            // is neither planned nor reported as outdated.
            if (entry is null || !seen.Add(entry.FileName)
                || !SdlFileName.TryParse(entry.FileName, out var info) || info.Type != entry.Type)
            {
                continue;
            }

            var policy = policyFor(entry);
            var candidate = new Candidate(
                entry.FileName,
                info,
                LocalDate(info.CreatedUtc, zone),
                entry.BaseFullFileName,
                policy,
                entry.JobId ?? string.Empty,
                CopyOnly: entry.CopyOnly && entry.Type == BackupFileType.Full);
            if (existing.Contains(entry.FileName))
            {
                candidates.Add(candidate);
            }
            else if (policy is not null && candidate.LocalDate < Earliest(policy, today))
            {
                // Still in the manifest but no longer in the repo, and older than every
                // retention window of its policy.
                outdated.Add(entry.FileName);
            }
        }

        var delete = new List<RetentionDeletion>();

        foreach (var perDatabase in candidates.GroupBy(c => (c.Info.Server, c.Info.Database)))
        {
            // The group is copied into a list so PlanDatabase can enumerate it several times.
            PlanDatabase([.. perDatabase], today, delete);
        }

        return new RetentionPlan(delete, outdated);
    }

    private static void PlanDatabase(List<Candidate> items, DateOnly today, List<RetentionDeletion> delete)
    {
        // FULLs are ordered newest first, with ties broken by descending ordinal name, so fulls[0]
        // is deterministic. GroupBy keeps this order, so perJob[0] is also the newest FULL of its
        // job.
        var fulls = items.Where(c => c.Info.Type == BackupFileType.Full)
            .OrderByDescending(c => c.Info.CreatedUtc, Comparer<DateTimeOffset>.Default)
            .ThenByDescending(c => c.FileName, StringComparer.Ordinal)
            .ToList();
        var diffs = items.Where(c => c.Info.Type == BackupFileType.Diff)
            .OrderBy(c => c.Info.CreatedUtc)
            .ToList();
        var logs = items.Where(c => c.Info.Type == BackupFileType.Log)
            .OrderBy(c => c.Info.CreatedUtc)
            .ToList();
        var dependents = diffs.Concat(logs).ToList();

        var keep = new HashSet<string>(StringComparer.Ordinal);

        // The real (not copy-only) FULLs — the only bases of DIFFs and logs.
        var bases = fulls.Where(f => !f.CopyOnly).ToList();

        // The database's newest FULL is always kept.
        if (fulls.Count > 0)
        {
            // The newest FULL overall is kept even when it is copy-only, in addition to the newest
            // real FULL kept below.
            keep.Add(fulls[0].FileName);
        }

        // Per job: the newest FULL is kept, older ones per day, week and month window.
        foreach (var group in fulls.GroupBy(f => f.JobId, StringComparer.Ordinal))
        {
            var perJob = group.ToList();
            keep.Add(perJob[0].FileName);

            // The set holds one slot per day, week and month for this job. The d, w and m prefixes
            // keep the three kinds of key apart. Because perJob runs newest first, the newest FULL
            // of a day, week or month claims that slot.
            var slots = new HashSet<string>(StringComparer.Ordinal);
            foreach (var candidate in perJob)
            {
                // FULLs with no policy, or dated after today, are kept without taking any slot.
                if (candidate.Policy is null || candidate.LocalDate > today)
                {
                    keep.Add(candidate.FileName);
                    continue;
                }

                // Each component can be disabled individually: <=0 = off.
                var (dayWindow, weekWindow, monthWindow) = Windows(candidate.Policy, today);
                var inWindow = false;
                var date = candidate.LocalDate;
                // The three checks run independently, so one FULL can claim a day slot, a week
                // slot and a month slot at once. A slot is taken only when the date lies inside
                // that window.
                if (date >= dayWindow && slots.Add("d" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)))
                {
                    inWindow = true;
                }

                var week = MondayOf(date);
                if (week >= weekWindow && slots.Add("w" + week.ToString("yyyyMMdd", CultureInfo.InvariantCulture)))
                {
                    inWindow = true;
                }

                var month = MonthIndex(date);
                if (month >= monthWindow && slots.Add("m" + month.ToString(CultureInfo.InvariantCulture)))
                {
                    inWindow = true;
                }

                if (inWindow)
                {
                    keep.Add(candidate.FileName);
                }
            }
        }

        // DIFFs and logs stay while they lie within the shortest active window.
        foreach (var dependent in dependents)
        {
            // A dependent is kept when it has no policy, when its date lies after today, or when
            // its date is on or after the latest start of the active windows.
            if (dependent.Policy is null || dependent.LocalDate > today || dependent.LocalDate >= DependentStart(dependent.Policy, today))
            {
                keep.Add(dependent.FileName);
            }
        }

        var newest = bases.Count > 0 ? bases[0] : null;

        // The newest real FULL keeps its latest DIFF and every log after it.
        if (newest is not null)
        {
            // The newest real FULL is kept even if a copy-only FULL is newer.
            keep.Add(newest.FileName);

            // Diffs are in ascending order, so LastOrDefault picks the latest DIFF based on the
            // newest real FULL. ReferenceEquals works because ResolveBase returns elements of
            // bases.
            var newestDiff = diffs.LastOrDefault(d => ReferenceEquals(ResolveBase(d, bases), newest));
            if (newestDiff is not null)
            {
                keep.Add(newestDiff.FileName);
            }

            // With no such DIFF, every log after the newest FULL itself is kept.
            var after = (newestDiff ?? newest).Info.CreatedUtc;
            foreach (var log in logs.Where(l => l.Info.CreatedUtc > after))
            {
                keep.Add(log.FileName);
            }
        }

        // Every kept DIFF or log keeps its base FULL.
        foreach (var dependent in dependents.Where(d => keep.Contains(d.FileName)).ToList())
        {
            var baseFull = ResolveBase(dependent, bases);
            if (baseFull is not null)
            {
                keep.Add(baseFull.FileName);
            }
        }

        // Every kept log keeps the logs back to the latest kept FULL or DIFF before it.
        var anchors = bases.Concat(diffs)
            .Where(a => keep.Contains(a.FileName))
            .Select(a => a.Info.CreatedUtc)
            .Order()
            .ToList();
        foreach (var log in logs.Where(l => keep.Contains(l.FileName)).ToList())
        {
            var anchor = default(DateTimeOffset?);
            // Because anchors is ascending, the loop leaves the latest anchor at or before the
            // log.
            foreach (var created in anchors.Where(at => at <= log.Info.CreatedUtc))
            {
                anchor = created;
            }

            // A log with no earlier kept anchor pulls in no other logs.
            if (anchor is null)
            {
                continue;
            }

            // The range excludes the anchor instant and includes the log itself, so it covers all
            // logs between the anchor and this log.
            foreach (var earlier in logs.Where(l => l.Info.CreatedUtc > anchor
                && l.Info.CreatedUtc <= log.Info.CreatedUtc))
            {
                keep.Add(earlier.FileName);
            }
        }

        // Deletions list FULLs first, newest to oldest, and then DIFFs and logs in ascending
        // order.
        foreach (var full in fulls.Where(f => !keep.Contains(f.FileName)))
        {
            delete.Add(new RetentionDeletion(full.FileName, RetentionReason.FullOutsidePolicy));
        }

        foreach (var dependent in dependents.Where(d => !keep.Contains(d.FileName)))
        {
            delete.Add(new RetentionDeletion(dependent.FileName, RetentionReason.OutsideWindow));
        }
    }

    /// <summary>Base of a DIFF or log: the FULL named in the manifest, otherwise the newest FULL at or before it.</summary>
    private static Candidate? ResolveBase(Candidate dependent, List<Candidate> fulls)
    {
        if (dependent.BaseFullFileName is { } named)
        {
            // A named base that is not a real FULL present in the repo resolves to null. There is
            // no fallback to a FULL found by date.
            return fulls.FirstOrDefault(f => string.Equals(f.FileName, named, StringComparison.Ordinal));
        }

        // Bases are newest first, so the first match is the newest FULL created at or before the
        // dependent.
        return fulls.FirstOrDefault(f => f.Info.CreatedUtc <= dependent.Info.CreatedUtc);
    }

    /// <summary>Local date of an instant in the given time zone.</summary>
    private static DateOnly LocalDate(DateTimeOffset instant, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, zone).DateTime);

    /// <summary>The Monday of the week of <paramref name="date"/>.</summary>
    private static DateOnly MondayOf(DateOnly date) =>
        date.AddDays(-(((int)date.DayOfWeek + 6) % 7));

    /// <summary>Continuous month number (Year * 12 + Month - 1) — differences are month arithmetic.</summary>
    private static int MonthIndex(DateOnly date) => (date.Year * 12) + date.Month - 1;

    /// <summary>First of the month for a <see cref="MonthIndex"/>.</summary>
    private static DateOnly FirstOfMonth(int monthIndex) =>
        new(monthIndex / 12, (monthIndex % 12) + 1, 1);

    /// <summary>
    /// Aging windows of a policy as inclusive thresholds: a file is in the window iff
    /// its local date reaches <c>DayWindow</c>, its week the <c>WeekWindow</c>, its month the
    /// <c>MonthWindow</c> or above. A disabled component (<c>&lt;=0</c>) gets the sentinel
    /// <see cref="DateOnly.MaxValue"/> (<see cref="int.MaxValue"/> months) — for any real
    /// date <c>date >= sentinel</c> stays false.
    /// </summary>
    private static (DateOnly DayWindow, DateOnly WeekWindow, int MonthWindow) Windows(RetentionPolicy policy, DateOnly today) =>
    (
        policy.Daily > 0 ? today.AddDays(1 - policy.Daily) : DateOnly.MaxValue,
        policy.Weekly > 0 ? MondayOf(today).AddDays(-7 * (policy.Weekly - 1)) : DateOnly.MaxValue,
        policy.Monthly > 0 ? MonthIndex(today) - (policy.Monthly - 1) : int.MaxValue);

    /// <summary>
    /// The latest start of the active aging windows of a policy — DIFFs and logs from this date on
    /// are kept. <see cref="DateOnly.MaxValue"/> when no window is active.
    /// </summary>
    private static DateOnly DependentStart(RetentionPolicy policy, DateOnly today)
    {
        // The latest start is the shortest window. For example, with Daily = 7 and Weekly = 4, the
        // day window at today - 6 lies after the week window, so dependents older than six days
        // go.
        var (dayWindow, weekWindow, monthWindow) = Windows(policy, today);
        DateOnly? start = null;
        if (dayWindow != DateOnly.MaxValue)
        {
            start = dayWindow;
        }

        if (weekWindow != DateOnly.MaxValue && (start is null || weekWindow > start))
        {
            start = weekWindow;
        }

        if (monthWindow != int.MaxValue && (start is null || FirstOfMonth(monthWindow) > start))
        {
            start = FirstOfMonth(monthWindow);
        }

        // With no active window, MaxValue keeps only dependents dated after today or needed by a
        // chain.
        return start ?? DateOnly.MaxValue;
    }

    /// <summary>
    /// Earliest date at which a file could still land in an aging window of the policy, but
    /// never later than <paramref name="today"/>.
    /// </summary>
    private static DateOnly Earliest(RetentionPolicy policy, DateOnly today)
    {
        var (dayWindow, weekWindow, monthWindow) = Windows(policy, today);
        // Starting from today means a disabled day or week component, whose sentinel is MaxValue,
        // can never lower the result. The month sentinel has to be excluded explicitly, because
        // FirstOfMonth(int.MaxValue) would be out of range.
        var earliest = today;
        if (dayWindow < earliest)
        {
            earliest = dayWindow;
        }

        if (weekWindow < earliest)
        {
            earliest = weekWindow;
        }

        if (monthWindow != int.MaxValue && FirstOfMonth(monthWindow) < earliest)
        {
            earliest = FirstOfMonth(monthWindow);
        }

        return earliest;
    }

    /// <summary>One backup in the aging, resolved per manifest entry.</summary>
    private sealed record Candidate(
        string FileName,
        SdlFileInfo Info,
        DateOnly LocalDate,
        string? BaseFullFileName,
        RetentionPolicy? Policy,
        string JobId,
        bool CopyOnly);
}
