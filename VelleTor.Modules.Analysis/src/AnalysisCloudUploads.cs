/*
 * Adapts the local scan store for cloud sync: GetNewer turns stored scans into upload items
 * carrying their JSON payload, and the command resolver maps the exact ordinal command
 * "health_scan_now" to a "scan" plan with no parameters and returns null for any other command.
 */
using VelleTor.Core.Cloud;

namespace VelleTor.Modules.Analysis;

/// <summary>Finalized Analysis scans from the local result store.</summary>
internal sealed class AnalysisCloudUploads(Func<HealthScanStore> store) : ICloudUploadSource
{
    public IReadOnlyList<CloudUploadItem> GetNewer(DateTimeOffset afterUtc, int limit)
    {
        List<CloudUploadItem> result = [];
        foreach (HealthScan scan in store().ListAfter(afterUtc, limit, s => s.AgentScanId != Guid.Empty))
        {
            DateTime value = scan.ScannedUtc.UtcDateTime;
            // Drops sub-second ticks so the outbox time is a whole UTC second, e.g. 10:15:07.842
            // becomes 10:15:07.
            DateTimeOffset outboxAfter = new(value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond)), TimeSpan.Zero);
            result.Add(new CloudUploadItem(HealthScanCloudJson.Endpoint, scan.AgentScanId, outboxAfter, HealthScanCloudJson.Build(scan)));
        }
        return result;
    }
}

/// <summary>On-demand Analysis commands accepted from Server Management.</summary>
internal sealed class AnalysisCloudCommands : ICloudCommandResolver
{
    public CloudCommandPlan? Resolve(string command, System.Text.Json.Nodes.JsonObject commandParameters, System.Text.Json.Nodes.JsonObject moduleSection) =>
        string.Equals(command, "health_scan_now", StringComparison.Ordinal) ? new CloudCommandPlan("scan", new Dictionary<string, string>(StringComparer.Ordinal)) : null;
}
