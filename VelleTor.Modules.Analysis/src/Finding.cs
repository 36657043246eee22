namespace VelleTor.Modules.Analysis;

/// <summary>
/// One raised finding: a stable code, its priority, its category, the database it
/// concerns, and the values its message template names.
/// </summary>
public sealed record Finding(
    string Code,
    FindingPriority Priority,
    string Category,
    string? Database,
    IReadOnlyList<string>? Parameters);
