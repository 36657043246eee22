using System.Globalization;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>
/// Drives a target to satisfy a retention policy: reads the manifest as the record of what exists,
/// plans against the live listing, deletes the rejected files, and rewrites the manifest.
/// </summary>
public static class RetentionExecutor
{
    /// <summary>
    /// Applies a single policy to the whole manifest. Thin over <see cref="ApplyAsync(IBackupTarget, Func{ManifestEntry, RetentionPolicy}, DateTimeOffset, TimeZoneInfo, CancellationToken)"/>.
    /// </summary>
    public static Task<RetentionOutcome> ApplyAsync(IBackupTarget target, RetentionPolicy policy,
        DateTimeOffset now, TimeZoneInfo zone, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(policy);
        return ApplyAsync(target, _ => policy, now, zone, cancellationToken);
    }

    /// <summary>
    /// Applies a retention policy to a target, choosing each ManifestEntry's policy by
    /// <paramref name="policyFor"/>.
    ///
    /// <para>
    /// The manifest is the index, and the target's own listing is authoritative — hence the two
    /// reads.
    /// </para>
    /// </summary>
    public static async Task<RetentionOutcome> ApplyAsync(IBackupTarget target,
        Func<ManifestEntry, RetentionPolicy> policyFor, DateTimeOffset now, TimeZoneInfo zone,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(policyFor);
        ArgumentNullException.ThrowIfNull(zone);

        var manifest = await ManifestStore.ReadAsync(target, cancellationToken).ConfigureAwait(false);
        if (manifest.Entries.Count == 0)
        {
            // Nothing has been uploaded through this program, so there is no record of anything to
            // prune — and deleting an operator's own archives because we keep no index would be
            // the single worst outcome here.
            return new RetentionOutcome([], [], [], []);
        }

        // The live listing is read only after the manifest proves non-empty, so an empty manifest
        // never costs a remote listing.
        var listing = await target.ListAsync(cancellationToken).ConfigureAwait(false);
        // Only the listed names reach the planner, not sizes or dates; the ages used come from the
        // manifest entries.
        var plan = RetentionPlanner.Plan(manifest.Entries, listing.Select(f => f.Name), policyFor, now, zone);

        var deleted = new List<RetentionDeletion>();
        var warnings = new List<LocalizedMessage>();
        var details = new List<string>();

        foreach (var deletion in plan.Delete)
        {
            // Cancellation is checked between deletions. A cancel mid-loop throws before the
            // manifest is rewritten, so files already deleted stay in the manifest and are retried
            // next run.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await target.DeleteAsync(deletion.FileName, cancellationToken).ConfigureAwait(false);
                // An entry is recorded as deleted only after DeleteAsync returns, so a failed
                // delete never leaves the manifest.
                deleted.Add(deletion);
            }
            catch (TargetException failure)
            {
                // A stubborn file should not block the rest of the pruning, and it stays in the
                // manifest so the next run tries again rather than losing track of it.
                warnings.Add(new LocalizedMessage("TGT-2018",
                    [target.Id, deletion.FileName]));
                // Only TargetException is caught here. Any other exception aborts the whole run
                // with the manifest left unwritten.
                details.Add(failure.Message);
            }
        }

        // Only rewrite when something actually changed, so a run that prunes nothing does not
        // rewrite the manifest.
        if (deleted.Count > 0 || plan.PruneFromManifest.Count > 0)
        {
            // Successful deletions and the planner's stale entries are removed in one pass, then
            // written once.
            manifest.Remove(deleted.Select(d => d.FileName).Concat(plan.PruneFromManifest));
            await ManifestStore.WriteAsync(target, manifest, cancellationToken).ConfigureAwait(false);
        }

        // PruneFromManifest is reported as planned, which matches what was removed because the
        // manifest write above succeeded or threw.
        return new RetentionOutcome(deleted, plan.PruneFromManifest, warnings, details);
    }

    /// <summary>The summary line the app logs after applying a retention plan.</summary>
    internal static LocalizedMessage Summary(string targetId, int deleted) =>
        new("TGT-0003",
            [targetId, deleted.ToString(CultureInfo.InvariantCulture)]);
}
