using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>
/// Outcome of a single target's upload attempt (after retries).
/// <para>
/// <see cref="Message"/> is the user-facing description. <see cref="TechnicalDetail"/> is the
/// transport-level exception text, populated only for <c>Failed</c> — it's what
/// goes into logs and ops triage, never directly into a management-UI toast.
/// </para>
/// </summary>
public sealed record TargetUploadResult(
	string TargetId,
	TargetStatus Status,
	LocalizedMessage Message,
	int Attempts,
	TimeSpan Duration)
{
	/// <summary>
	/// Null unless the status is Failed. This is the exception text for logs and triage, kept apart
	/// from Message so raw transport errors stay out of user-facing text.
	/// </summary>
	public string? TechnicalDetail { get; init; }

	/// <summary>
	/// Optional follow-up notes that don't change <see cref="Status"/>, e.g. from
	/// retention cleanup on an otherwise successful upload.
	/// </summary>
	public IReadOnlyList<LocalizedMessage> Warnings { get; init; } = [];

	/// <summary>Which remote files retention deleted, if it ran and found anything to delete.</summary>
	public IReadOnlyList<string> DeletedFiles { get; init; } = [];
}
