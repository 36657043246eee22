namespace VelleTor.Desktop.Services;

/// <summary>
/// What the restore test cannot do, for the dialog that asks before running it.
/// </summary>
/// <param name="Reason">Why the rights matter.</param>
/// <param name="MissingText">What is missing, one line each.</param>
/// <param name="Script">The T-SQL that grants it; empty when there is none to copy.</param>
public sealed record PermissionNotice(string Reason, string MissingText, string Script);
