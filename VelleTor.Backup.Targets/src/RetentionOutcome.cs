using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>What applying a retention plan left behind.</summary>
public sealed record RetentionOutcome(
    IReadOnlyList<RetentionDeletion> Deleted,
    IReadOnlyList<string> PrunedFromManifest,
    IReadOnlyList<LocalizedMessage> Warnings,
    IReadOnlyList<string> TechnicalDetails);
