namespace VelleTor.Modules.Analysis;

/// <summary>
/// One server row of a scan: the identity of the inspected instance, its uptime and
/// the number and total data size of its databases.
/// </summary>
public sealed record ScanServer(
    string ServerName,
    string Version,
    string ProductYear,
    string Edition,
    DateTimeOffset? StartTime,
    int? UptimeDays,
    DateTimeOffset ServerTime,
    int DatabaseCount,
    decimal TotalDataGb);
