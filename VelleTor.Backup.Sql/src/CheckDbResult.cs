/*
 * Immutable record of a check's outcome: a clean flag, error count and optional messages, which
 * may be null.
 */
using Microsoft.Data.SqlClient;

namespace VelleTor.Backup.Sql;

public sealed record CheckDbResult(bool Clean, int ErrorCount, IReadOnlyList<string>? FirstMessages);
