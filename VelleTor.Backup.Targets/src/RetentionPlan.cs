namespace VelleTor.Backup.Targets;

/// <summary>The proposed deletions and index cleanups for one manifest, before anything is acted on.</summary>
public sealed record RetentionPlan(
    IReadOnlyList<RetentionDeletion> Delete,
    IReadOnlyList<string> PruneFromManifest);

/// <summary>A file a policy has rejected, and why.</summary>
public sealed record RetentionDeletion(string FileName, RetentionReason Reason);
