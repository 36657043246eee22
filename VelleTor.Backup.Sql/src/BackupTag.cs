using System.Globalization;

namespace VelleTor.Backup.Sql;

/// <summary>Our backups' provenance tag, stamped in msdb backupset.name and .description. It lets the chain guard
/// tell our backups from others, and a restorer (or the user) recognises them on sight.</summary>
public static class BackupTag
{
    /// <summary>
    /// The trailing space is part of the prefix; the inspector's name pattern is built from this
    /// same text.
    /// </summary>
    public const string NamePrefix = "VelleTor ";
    /// <summary>
    /// Changing either prefix stops earlier backups from being recognised as ours by the inspector.
    /// </summary>
    public const string DescriptionPrefix = "VelleTor run=";

    /// <summary>Backup set name (backupset.name).</summary>
    public static string Name(BackupKind kind) => NamePrefix + KindToken(kind);

    /// <summary>Backup set description — carries the Run ID to msdb backupset.description.</summary>
    public static string Description(Guid runId, BackupKind kind) =>
        string.Create(CultureInfo.InvariantCulture, $"{DescriptionPrefix}{runId:N} kind={KindToken(kind)}");

    /// <summary>Is the entry ours: both the name and the description carry our prefixes.</summary>
    public static bool IsOurs(string? name, string? description) =>
        name is not null && description is not null &&
        name.StartsWith(NamePrefix, StringComparison.Ordinal) &&
        description.StartsWith(DescriptionPrefix, StringComparison.Ordinal);

    /// <summary>
    /// These tokens end the backup set name, e.g. "VelleTor FULL", which the inspector matches
    /// exactly.
    /// </summary>
    internal static string KindToken(BackupKind kind) => kind switch
    {
        BackupKind.Full => "FULL",
        BackupKind.Differential => "DIFF",
        BackupKind.Log => "LOG",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>The backupset.type code for our kinds (msdb): D / I / L.</summary>
    internal static string MsdbType(BackupKind kind) => kind switch
    {
        BackupKind.Full => "D",
        BackupKind.Differential => "I",
        BackupKind.Log => "L",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Inverse of MsdbType; null marks a row the rules ignore.
    /// </summary>
    internal static BackupKind? FromMsdbType(string? type) => type switch
    {
        "D" => BackupKind.Full,
        "I" => BackupKind.Differential,
        "L" => BackupKind.Log,
        _ => null, // F/G/P/Q/W and others — not our kinds, don't enter the rule's variables
    };

    /// <summary>
    /// Any unknown or null value falls back to Simple, which makes log backups skip rather than
    /// run.
    /// </summary>
    internal static RecoveryModel ParseRecoveryModel(string? value) => value switch
    {
        "FULL" => RecoveryModel.Full,
        "BULK_LOGGED" => RecoveryModel.BulkLogged,
        _ => RecoveryModel.Simple,
    };
}
