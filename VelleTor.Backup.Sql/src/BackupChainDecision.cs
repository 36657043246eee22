using VelleTor.Core;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Snapshot des Backup-Ketten-Zustands, gelesen einmal VOR der Entscheidung und mitgeloggt.
/// </summary>
public sealed record BackupChainSnapshot
{
    /// <summary>
    /// Required but nullable: every initializer must set it explicitly, even if only to null.
    /// </summary>
    public required string? DatabaseName { get; init; }
    public bool IsMaster { get; init; }
    public required RecoveryModel RecoveryModel { get; init; }
    public decimal? LastLogBackupLsn { get; init; }
    public Guid? DifferentialBaseGuid { get; init; }
    public BackupHistoryEntry? DifferentialBase { get; init; }
    public BackupHistoryEntry? OurLastFull { get; init; }
    public BackupHistoryEntry? OurLastLog { get; init; }
    public BackupHistoryEntry? LatestForeignLog { get; init; }
    /// <summary>Availability Group: ob die Datenbank auf einem Sekundärreplikat liegt.</summary>
    public bool? IsAvailabilityGroupSecondary { get; init; }
}

/// <summary>Ergebnis der Backup-Ketten-Entscheidung: Requested = was verlangt wurde, Effective = was durchgeführt wird (null ⇒ übersprungen),
/// Reasons = Begründung.</summary>
public sealed record BackupChainDecision(
    BackupKind Requested,
    BackupKind? Effective,
    IReadOnlyList<LocalizedMessage> Reasons,
    Guid? BaseFullBackupSetUuid,
    decimal? PreviousLogLastLsn = null,
    bool NoRegularFull = false)
{
    /// <summary>
    /// A null effective kind is the only signal that the run is skipped.
    /// </summary>
    public bool IsSkipped => Effective is null;
    /// <summary>
    /// A skipped decision never counts as escalated; escalation needs an effective kind that
    /// differs from the requested one.
    /// </summary>
    public bool IsEscalated => Effective.HasValue && Effective.Value != Requested;
}
