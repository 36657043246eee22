using System.Text.Json.Serialization;

namespace VelleTor.Modules.Analysis;

/// <summary>One scan's result, as the agent stores <c>scan_&lt;id&gt;.json</c> and serves it at
/// <c>GET /health-scan/latest</c>. The monitor caches this and ranks servers by it.</summary>
public sealed record HealthScan
{
    /// <summary>The schema version this build writes.</summary>
    public const int CurrentSchemaVersion = 1;

    // Empty collections rather than null, so readers never branch on presence.

    /// <summary>The schema version this build writes.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The task run's id.</summary>
    public Guid AgentScanId { get; init; }

    /// <summary>When the scan ran, UTC.</summary>
    public DateTimeOffset ScannedUtc { get; init; }

    /// <summary>What was scanned.</summary>
    public required ScanServer Server { get; init; }

    /// <summary>0–100, from the worilts+ scoring model.</summary>
    public int Score { get; init; }

    /// <summary>Green / Yellow / Red.</summary>
    public HealthLevel Level { get; init; }

    /// <summary>Findings at Red priority.</summary>
    public int RedCount { get; init; }

    /// <summary>Yellow priority.</summary>
    public int YellowCount { get; init; }

    /// <summary>NotChecked priority — the checks that could not run on this server (nffs-worilts carries
    /// ANL-9101/9102/9103).</summary>
    public int NotCheckedCount { get; init; }

    /// <summary>Every finding, severity-ordered. Server-level findings have no database.</summary>
    public IReadOnlyList<Finding> Findings { get; init; } = [];

    /// <summary>Per-database space/backup/integrity summaries.</summary>
    public IReadOnlyList<ScanDatabase> Databases { get; init; } = [];

    /// <summary>Data/log/tempdb volume capacity.</summary>
    public IReadOnlyList<ScanDisk> Disks { get; init; } = [];

    /// <summary>The worst <c>Top[TopCount]</c> statements by worker time.</summary>
    public IReadOnlyList<ScanSlowQuery> SlowQueries { get; init; } = [];

    /// <summary>Whether fragmentation was scanned this run. False means the switch was off — never "no
    /// fragmentation found".</summary>
    public bool FragmentationChecked { get; init; }

    /// <summary>Rows over the fragmentation page threshold.</summary>
    public IReadOnlyList<ScanFragmentation> Fragmentation { get; init; } = [];
}
