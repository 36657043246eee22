namespace VelleTor.Backup.Targets;

/// <summary>
/// Result of one fan-out round — one <see cref="TargetUploadResult"/> per attempted
/// configured target, so the caller can update each one's status badge.
/// </summary>
public sealed record DispatchResult(IReadOnlyList<TargetUploadResult> Targets)
{
	/// <summary>
	/// Built as a new list on every read, so callers that touch it often should keep their own
	/// copy.
	/// </summary>
	public IReadOnlyList<TargetUploadResult> FailedTargets =>
		Targets.Where(t => t.Status == TargetStatus.Failed).ToList();

	/// <summary>True only if there is at least one target and none of them failed.</summary>
	public bool AllSucceeded => Targets.Count > 0 && Targets.All(t => t.Status != TargetStatus.Failed);

	/// <summary>
	/// With no targets this is false, the same as AllSucceeded. Any status other than Failed counts
	/// as success here.
	/// </summary>
	public bool AnySucceeded => Targets.Any(t => t.Status != TargetStatus.Failed);
}
