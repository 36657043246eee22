using VelleTor.Backup.Sql;

namespace VelleTor.Modules.Backup;

/// <summary>
/// How long one phase of a database's backup took and how many bytes it handled (0 where the
/// phase handles none, as Verify).
/// </summary>
public sealed record BackupPhaseTiming(
    string Database,
    BackupKind Kind,
    BackupPhase Phase,
    TimeSpan Elapsed,
    long Bytes);
