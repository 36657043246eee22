namespace VelleTor.Backup.Sql;

/// <summary>What was being done when an error occurred; selects the translation wording and carries the affected object for display.</summary>
public sealed record SqlErrorContext(
    SqlOperation Operation,
    string? Server,
    string? Database = null,
    string? Path = null,
    string? LoginName = null);
