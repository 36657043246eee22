namespace VelleTor.Modules.Analysis;

/// <summary>Database metadata captured during an environment scan.</summary>
public sealed record ScanDatabase(
    string Name,
    string Erp,
    string State,
    string Recovery,
    long? DataMb,
    int? LogMb,
    decimal? LogUsedPercent,
    DateTimeOffset? LastFullBackup,
    DateTimeOffset? LastDiffBackup,
    DateTimeOffset? LastLogBackup,
    DateTimeOffset? LastIntegrityCheck,
    string BackupPath);

/// <summary>Disk space information captured during an environment scan.</summary>
public sealed record ScanDisk(
    string Mount,
    decimal TotalGb,
    decimal FreeGb,
    decimal FreePercent);

/// <summary>Query performance metric captured during an environment scan.</summary>
public sealed record ScanSlowQuery(
    string Database,
    long Executions,
    decimal TotalSeconds,
    decimal AverageMs,
    string QueryText);

/// <summary>Index fragmentation metric captured during an environment scan.</summary>
public sealed record ScanFragmentation(
    string Database,
    string Table,
    string Index,
    long Pages,
    decimal FragmentationPercent);
