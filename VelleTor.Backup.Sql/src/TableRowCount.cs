namespace VelleTor.Backup.Sql;

/// <summary>One user table with its row count.</summary>
public sealed record TableRowCount(string Schema, string Table, long Rows);

/// <summary>
/// A table whose row count after the test restore differs from the expected one. A
/// <see langword="null"/> count is not known on that side.
/// </summary>
public sealed record RowCountMismatch(string Schema, string Table, long? Expected, long? Actual);
