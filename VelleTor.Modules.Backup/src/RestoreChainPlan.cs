using VelleTor.Backup.Targets;

namespace VelleTor.Modules.Backup;

/// <summary>
/// The restore chain walker's result: full + optional differential + ordered log run (empty when
/// the differential is the last file) + an explicit gap marker.
/// </summary>
public sealed record RestoreChainPlan(ManifestEntry? Full, ManifestEntry? Differential, IReadOnlyList<ManifestEntry> Logs, RestoreChainGap? Gap)
{
    /// <summary>Full → differential → logs in restore order.</summary>
    public IReadOnlyList<ManifestEntry> Files =>
        (Full is null ? Enumerable.Empty<ManifestEntry>() : new[] { Full })
            .Concat(Differential is null ? [] : new[] { Differential })
            .Concat(Logs)
            .ToList();

    /// <summary>Newest file in the chain.</summary>
    public ManifestEntry? Last => Logs.Count > 0 ? Logs[^1] : (Differential ?? Full);
}
