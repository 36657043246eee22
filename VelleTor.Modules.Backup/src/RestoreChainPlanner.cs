/*
 * Builds a restore chain for one server and database: the newest non-copy-only full, the newest
 * differential based on it, then log backups linked by LSN. Newest picks the full and the
 * differential, and ParseLsn turns LSNs into decimals for comparison. The log run stops at its
 * first break, which is returned as a gap.
 */
using System.Globalization;
using VelleTor.Backup.Targets;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Restore-chain walker: given all entries of one server + database, returns the newest full,
/// its newest companion differential, and the ordered run of log backups following it. Pure
/// function (no ambient paths).
/// </summary>
public static class RestoreChainPlanner
{
    public static RestoreChainPlan Plan(IEnumerable<ManifestEntry> entries, string server, string database)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var scoped = entries
            .Where(e => string.Equals(e.Server, server, StringComparison.Ordinal) && string.Equals(e.Database, database, StringComparison.Ordinal))
            .ToList();

        var full = Newest(scoped.Where(e => e.Type == BackupFileType.Full && !e.CopyOnly));
        if (full is null)
        {
            return new RestoreChainPlan(null, null, Array.Empty<ManifestEntry>(), null);
        }

        var diff = Newest(scoped.Where(e => e.Type == BackupFileType.Diff && string.Equals(e.BaseFullFileName, full.FileName, StringComparison.Ordinal)));
        var baseEntry = diff ?? full;

        var logs = new List<ManifestEntry>();
        RestoreChainGap? gap = null;
        var baseLast = ParseLsn(baseEntry.LastLsn);
        // Logs that end at or before the base are dropped. Logs sharing a first LSN collapse to
        // the newest by CreatedUtc, with ties going to the lowest file name.
        var candidates = scoped
            .Where(e => e.Type == BackupFileType.Log)
            .Select(e => (Entry: e, First: ParseLsn(e.FirstLsn), Last: ParseLsn(e.LastLsn)))
            .Where(c => c.First.HasValue && c.Last.HasValue && (baseLast is null || c.Last.Value > baseLast.Value))
            .GroupBy(c => c.First!.Value)
            .Select(g => g.OrderByDescending(c => c.Entry.CreatedUtc).ThenBy(c => c.Entry.FileName, StringComparer.Ordinal).First())
            .OrderBy(c => c.First)
            .ToList();

        decimal? lastLsn = baseLast;
        var parent = baseEntry;
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            // The first log must start at or before the base's last LSN, and each later log must
            // start exactly where the previous one ended. For example, with base 100 and logs
            // 90–150, 150–200 and 250–300, the first two chain and the third breaks.
            var continues = logs.Count == 0 ? (baseLast is not null && candidate.First!.Value <= baseLast.Value) : candidate.First!.Value == lastLsn;
            if (!continues)
            {
                // The gap names the last file that chained and counts the candidates left
                // unchained, this one included; in the example above, that count is 1.
                gap = new RestoreChainGap(parent.FileName, candidates.Count - i);
                break;
            }

            logs.Add(candidate.Entry);
            parent = candidate.Entry;
            lastLsn = candidate.Last!.Value;
        }

        return new RestoreChainPlan(full, diff, logs, gap);
    }

    private static ManifestEntry? Newest(IEnumerable<ManifestEntry> entries)
    {
        return entries.OrderByDescending(e => e.CreatedUtc).ThenByDescending(e => e.FileName, StringComparer.Ordinal).FirstOrDefault();
    }

    private static decimal? ParseLsn(string? text)
    {
        // NumberStyles.None accepts digits only, so text with a sign, point or space, and null or
        // empty text, all give null.
        return decimal.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}
