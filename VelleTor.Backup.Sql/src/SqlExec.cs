/*
 * Collects the small building blocks used for SQL commands: creating text commands with a timeout,
 * adding NVarChar parameters, and reading nullable columns with invariant-culture conversion.
 * RunAsync opens a connection from the factory, runs the caller's action on it, disposes it
 * afterwards, and turns any SqlException into the translator's user-facing exception.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Shared helpers for SQL command execution: command creation, typed parameters, error translation and null-tolerant readers.
/// </summary>
internal static class SqlExec
{
    /// <summary>Metadata queries must also break out of stalls behind locks.</summary>
    public const int MetadataTimeoutSeconds = 60;

    /// <summary>
    /// The text is sent as-is, and values belong in parameters added with AddName or AddText. A
    /// timeout of 0 means SqlClient waits without limit.
    /// </summary>
    public static SqlCommand Command(SqlConnection connection, string constantText, int timeoutSeconds = MetadataTimeoutSeconds)
        => new(constantText, connection) { CommandType = System.Data.CommandType.Text, CommandTimeout = timeoutSeconds };

    /// <summary>
    /// Sized at 128 characters, the length of a SQL Server identifier.
    /// </summary>
    public static SqlParameter AddName(this SqlCommand command, string name, string value)
        => command.Parameters.Add(new SqlParameter(name, System.Data.SqlDbType.NVarChar, 128) { Value = value });

    public static SqlParameter AddText(this SqlCommand command, string name, string value, int size)
        => command.Parameters.Add(new SqlParameter(name, System.Data.SqlDbType.NVarChar, size) { Value = value });

    /// <summary>
    /// Open connection → execute → convert SQL exception to user-facing exception.
    /// </summary>
    public static async Task<T> RunAsync<T>(SqlConnectionFactory factory, SqlErrorContext context, Func<SqlConnection, Task<T>> action, CancellationToken cancellationToken, string? database = null)
    {
        // The connection is disposed when the action's task completes or fails, so the action must
        // not keep using it afterwards.
        await using SqlConnection connection = await factory.OpenAsync(database, cancellationToken).ConfigureAwait(false);
        try
        {
            return await action(connection).ConfigureAwait(false);
        }
        catch (SqlException exception)
        {
            // Passing the token lets a cancelled command come out as OperationCanceledException
            // rather than a translated error. Non-SQL exceptions propagate unchanged.
            throw SqlErrorTranslator.Translate(exception, context, cancellationToken);
        }
    }

    /// <summary>
    /// These readers return null, 0 or false for DBNull. Otherwise they convert with Convert under
    /// the invariant culture, so for example an int column can still be read with GetInt64OrZero.
    /// </summary>
    public static string? GetStringOrNull(this DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    public static decimal? GetDecimalOrNull(this DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToDecimal(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    public static long GetInt64OrZero(this DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    public static int? GetInt32OrNull(this DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    public static bool GetBoolOrFalse(this DbDataReader reader, int ordinal)
        => !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike the other readers, this one uses GetGuid directly with no conversion, so the column
    /// must already hold a GUID.
    /// </summary>
    public static Guid? GetGuidOrNull(this DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetGuid(ordinal);
}
