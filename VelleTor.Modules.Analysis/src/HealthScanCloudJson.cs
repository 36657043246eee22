/*
 * Converts a HealthScan into the JsonObject sent to the scans endpoint, as AnalysisCloudUploads
 * does for each stored scan. Build writes the top-level fields and hands each section to a small
 * mapper. Every list is capped, several counts and sizes are clamped at zero, decimals are rounded
 * to two places, and times are written as UTC to the second. Slow queries are sent as a short hash
 * and mounts as a drive letter. Finding placeholders pass through SafeParameters, which strips
 * paths, redacts secrets and drops long values.
 */
using System.CodeDom.Compiler;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelleTor.Core.Security;

namespace VelleTor.Modules.Analysis;

/// <summary>Creates the tenant-blind Analysis JSON shared by spool, exporter and central contracts.</summary>
public static partial class HealthScanCloudJson
{
    /// <summary>Server Management endpoint used by the realtime sender.</summary>
    public const string Endpoint = "scans";
    /// <summary>
    /// For these two codes alone, a path in the first placeholder is cut to its last segment
    /// instead of being dropped.
    /// </summary>
    private static readonly HashSet<string> FileNameCodes = new(StringComparer.Ordinal) { AnalysisMessages.PercentGrowth, AnalysisMessages.SmallGrowth };
    /// <summary>
    /// Caps applied with Take: items past a cap are left out with no marker in the JSON.
    /// </summary>
    private const int MaxFindings = 500;
    private const int MaxDatabases = 500;
    private const int MaxDisks = 100;
    private const int MaxSlowQueries = 100;
    private const int MaxFragmentation = 500;
    private const int MaxParameters = 4;
    private const int MaxParameterLength = 100;
    /// <summary>
    /// Matches a bare drive root such as "C:", "c:\" or "d:/" and nothing longer.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:[\\/]?$", RegexOptions.CultureInvariant)] private static partial Regex DriveRoot();
    /// <summary>
    /// Matches any value starting with a drive letter and colon, e.g. "D:\Data\x.mdf".
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:", RegexOptions.CultureInvariant)] private static partial Regex DrivePrefix();
    /// <summary>
    /// Applied after trimming and lower-casing, so " ERP_1 " passes as "erp_1" while "a b" or a
    /// 33-character name fails.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9_-]{1,32}$", RegexOptions.CultureInvariant)] private static partial Regex ErpPattern();
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)] private static partial Regex Whitespace();

    public static JsonObject Build(HealthScan scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        // Score is clamped into 0..100, e.g. 130 is sent as 100 and -4 as 0.
        JsonObject result = new()
        {
            ["agent_scan_id"] = scan.AgentScanId.ToString("D"),
            ["scanned_at"] = Iso(scan.ScannedUtc),
            ["score"] = Math.Clamp(scan.Score, 0, 100)
        };
        result["script_version"] = "analysis-" + scan.SchemaVersion.ToString(CultureInfo.InvariantCulture);
        result["not_checked_count"] = scan.NotCheckedCount;
        result["server"] = Server(scan.Server);
        result["findings"] = Array(scan.Findings.Take(MaxFindings).Select(Finding));
        result["databases"] = Array(scan.Databases.Take(MaxDatabases).Select(Database));
        result["disks"] = Array(scan.Disks.Take(MaxDisks).Select(Disk));
        // Blank query texts are skipped before the cap, so up to 100 hashable queries are sent.
        result["slow_queries"] = Array(scan.SlowQueries.Where(q => !string.IsNullOrWhiteSpace(q.QueryText)).Take(MaxSlowQueries).Select(SlowQuery));
        result["fragmentation_checked"] = scan.FragmentationChecked;
        // When fragmentation was not checked, the array is sent empty even if items exist; the
        // flag above tells this apart from a checked scan with no results.
        result["fragmentation"] = Array(scan.FragmentationChecked ? scan.Fragmentation.Take(MaxFragmentation).Select(Fragmentation) : []);
        return result;
    }

    /// <summary>Deterministic hash of a normalized prepared-statement text.</summary>
    public static string QueryHash(string queryText)
    {
        ArgumentNullException.ThrowIfNull(queryText);
        // Whitespace runs collapse to one space and the ends are trimmed, so "SELECT  *\n FROM t "
        // and "SELECT * FROM t" hash alike; letter case is kept and changes the hash.
        string normalized = Whitespace().Replace(queryText, " ").Trim();
        // Keeps the first 16 hex characters (64 bits) of the SHA-256 digest of the UTF-8 text, in
        // lower case.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..16].ToLowerInvariant();
    }

    /// <summary>Keeps only defined, bounded placeholders and strips paths and full SQL text.</summary>
    public static IReadOnlyList<string> SafeParameters(string code, IReadOnlyList<string> parameters)
    {
        if (code.StartsWith("ANL-29", StringComparison.Ordinal)) return [];
        List<string> result = [];
        // Each raw value yields exactly one entry, possibly empty, so result.Count is that value's
        // placeholder index.
        foreach (string raw in parameters.Take(MaxParameters)) result.Add(SafeParameter(code, result.Count, raw));
        while (result.Count > 0 && result[^1].Length == 0) result.RemoveAt(result.Count - 1);
        return result;
    }

    private static string SafeParameter(string code, int index, string? raw)
    {
        string value = (raw ?? string.Empty).Trim();
        if (value.Length == 0) return string.Empty;
        // A bare drive root is normalized, e.g. "e:\" becomes "E:".
        if (DriveRoot().IsMatch(value)) return char.ToUpperInvariant(value[0]) + ":";
        if (value.Contains('\\', StringComparison.Ordinal) || value.Contains('/', StringComparison.Ordinal) || DrivePrefix().IsMatch(value))
        {
            // Path-like values are blanked except in the first placeholder of PercentGrowth or
            // SmallGrowth, which keeps its file name: "D:\Data\Sales.mdf" becomes "Sales.mdf".
            if (index != 0 || !FileNameCodes.Contains(code)) return string.Empty;
            string[] segments = value.Split('\\', '/');
            value = segments[^1];
        }
        // Redaction runs after path trimming and before the length check, so the limit applies to
        // the redacted text.
        value = SecretRedactor.Redact(value);
        // Values that are empty after redaction or longer than 100 characters become empty rather
        // than truncated.
        return value.Length is 0 or > MaxParameterLength ? string.Empty : value;
    }

    private static JsonObject Server(ScanServer server)
    {
        JsonObject result = new()
        {
            ["version"] = server.Version,
            ["edition"] = server.Edition,
            ["server_time"] = Iso(server.ServerTime),
            ["database_count"] = server.DatabaseCount,
            ["total_data_gb"] = Round(server.TotalDataGb)
        };
        // Optional server fields are left out entirely when missing.
        if (!string.IsNullOrWhiteSpace(server.ProductYear)) result["product_year"] = server.ProductYear;
        if (server.StartTime is { } start) result["start_time"] = Iso(start);
        if (server.UptimeDays is { } uptime) result["uptime_days"] = uptime;
        return result;
    }

    private static JsonObject Finding(Finding finding)
    {
        JsonObject result = new()
        {
            ["code"] = finding.Code,
            ["priority"] = (int)finding.Priority,
            ["category"] = finding.Category
        };
        if (!string.IsNullOrWhiteSpace(finding.Database)) result["database"] = finding.Database;
        result["params"] = Array(SafeParameters(finding.Code, finding.Parameters ?? []).Select(p => (JsonNode?)JsonValue.Create(p)));
        return result;
    }

    private static JsonObject Database(ScanDatabase database)
    {
        JsonObject result = new()
        {
            ["name"] = database.Name
        };
        // erp is omitted when the name fails ErpPattern after normalization.
        if (ErpName(database.Erp) is { } erp) result["erp"] = erp;
        result["state"] = database.State;
        result["recovery"] = database.Recovery;
        // Sizes are omitted when unknown and clamped at zero when negative.
        if (database.DataMb is { } data) result["data_mb"] = Math.Max(0L, data);
        if (database.LogMb is { } log) result["log_mb"] = Math.Max(0, log);
        if (database.LogUsedPercent is { } used) result["log_used_percent"] = Round(Math.Max(0m, used));
        // Backup and integrity times are always written; a missing time becomes a JSON null value.
        result["last_full_backup"] = Time(database.LastFullBackup);
        result["last_diff_backup"] = Time(database.LastDiffBackup);
        result["last_log_backup"] = Time(database.LastLogBackup);
        result["last_integrity_check"] = Time(database.LastIntegrityCheck);
        return result;
    }

    private static JsonObject Disk(ScanDisk disk) => new()
    {
        ["mount"] = Mount(disk.Mount),
        ["total_gb"] = Round(disk.TotalGb),
        ["free_gb"] = Round(disk.FreeGb),
        ["free_percent"] = Round(disk.FreePercent)
    };

    private static JsonObject SlowQuery(ScanSlowQuery query)
    {
        JsonObject result = new();
        if (!string.IsNullOrWhiteSpace(query.Database)) result["database"] = query.Database;
        result["query_hash"] = QueryHash(query.QueryText);
        result["executions"] = Math.Max(0L, query.Executions);
        result["total_seconds"] = Round(query.TotalSeconds);
        result["average_ms"] = Round(query.AverageMs);
        return result;
    }

    private static JsonObject Fragmentation(ScanFragmentation item) => new()
    {
        ["database"] = item.Database,
        ["table"] = item.Table,
        ["index"] = item.Index,
        ["pages"] = Math.Max(0L, item.Pages),
        ["fragmentation_percent"] = Round(item.FragmentationPercent)
    };

    private static string Mount(string? mount)
    {
        string value = (mount ?? string.Empty).Trim();
        // Drive-letter mounts become the upper-case letter and colon ("c:\mnt" gives "C:"). Other
        // values containing a slash are blanked ("/var/data" gives ""), and plain labels pass
        // through.
        return DrivePrefix().IsMatch(value) ? char.ToUpperInvariant(value[0]) + ":" : value.Contains('\\', StringComparison.Ordinal) || value.Contains('/', StringComparison.Ordinal) ? string.Empty : value;
    }

    private static string? ErpName(string? erp)
    {
        string normalized = erp?.Trim().ToLowerInvariant() ?? string.Empty;
        return ErpPattern().IsMatch(normalized) ? normalized : null;
    }

    private static JsonValue? Time(DateTimeOffset? value) => value is { } time ? JsonValue.Create(Iso(time)) : null;
    private static JsonArray Array(IEnumerable<JsonNode?> items) { JsonArray result = []; foreach (JsonNode? item in items) result.Add(item); return result; }
    /// <summary>
    /// Midpoints round away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Converts to UTC and drops fractional seconds, e.g. 14:30:05.9 at +02:00 is written as
    /// yyyy-MM-ddT12:30:05Z.
    /// </summary>
    internal static string Iso(DateTimeOffset value) => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
