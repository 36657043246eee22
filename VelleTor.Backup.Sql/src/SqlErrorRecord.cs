namespace VelleTor.Backup.Sql;

/// <summary>The subset of SQL Server errors that callers need to tell apart — compiled as pure data so the translation logic can be tested without a running server.</summary>
internal readonly record struct SqlErrorRecord(int Number, string Message);
