using Microsoft.Data.SqlClient;
using VelleTor.Core;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Reads the "golden metrics" row-count snapshot used to prove a backup or restore round-trips the data:
/// per user table, the row count from <c>sys.partitions</c>.
/// </summary>
public sealed class RowCountReader
{
    // sp_executesql is called through the target database's own sys.sp_executesql, so the permission probe
    // and the row-count statement run there, with the database qualified through QUOTENAME rather than `USE`.
    private const string OuterText =
        "DECLARE @proc nvarchar(300) = QUOTENAME(@db) + N'.sys.sp_executesql';\n" +
        "EXEC @proc @stmt;";

    /// <summary>Milliseconds a lock request may wait before the lookup fails with a lock timeout.</summary>
    public const int LockTimeoutMilliseconds = 5000;

    // Ordered by (schema, table). SUM(... AS BIGINT) so a very large table does not overflow. index_id 0/1 are
    // the heap/clustered index — the rows that carry the count for every user table. READ UNCOMMITTED lets the
    // scan proceed without waiting on writers, and LOCK_TIMEOUT bounds any lock wait that remains.
    private const string InnerText =
        "SET LOCK_TIMEOUT 5000;\n" +
        "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;\n" +
        // The VIEW DEFINITION check travels back with the counts as the snapshot's Complete flag.
        "SELECT CASE WHEN HAS_PERMS_BY_NAME(DB_NAME(), N'DATABASE', N'VIEW DEFINITION') = 1 THEN 1 ELSE 0 END;\n" +
        "SELECT s.name, t.name, SUM(CAST(p.rows AS bigint))\n" +
        "FROM sys.tables AS t\n" +
        "JOIN sys.schemas AS s ON s.schema_id = t.schema_id\n" +
        "JOIN sys.partitions AS p ON p.object_id = t.object_id AND p.index_id IN (0, 1)\n" +
        "WHERE t.is_ms_shipped = 0\n" +
        "GROUP BY s.name, t.name\n" +
        "ORDER BY s.name, t.name;";

    private readonly SqlConnectionFactory factory;

    /// <summary>Creates a reader over a connection factory.</summary>
    /// <param name="factory">Connection factory for the instance to read.</param>
    public RowCountReader(SqlConnectionFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>Reads the row counts of every user table in <paramref name="database"/>.</summary>
    /// <param name="database">Database to snapshot.</param>
    /// <param name="cancellationToken">Cancel the query.</param>
    /// <returns>The snapshot; its <see cref="RowCountSnapshot.Complete"/> flag records whether VIEW DEFINITION was granted.</returns>
    /// <exception cref="SdlException">The query failed.</exception>
    public async Task<RowCountSnapshot> ReadAsync(string database, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(database);

        var context = new SqlErrorContext(SqlOperation.Query, factory.Server, database);
        // The delegate runs with the error context above, so a failure is reported against this
        // server and database.
        return await SqlExec.RunAsync(factory, context, async connection =>
        {
            using var command = SqlExec.Command(connection, OuterText);
            SqlExec.AddName(command, "@db", database);
            // Size -1 makes @stmt nvarchar(max), so the inner batch is never truncated whatever
            // its length.
            command.Parameters.Add(new SqlParameter("@stmt", System.Data.SqlDbType.NVarChar, -1) { Value = InnerText });

            // The reader is wrapped right after it opens, so it is disposed before the command
            // even if a read below throws.
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);

            // First result set: the VIEW DEFINITION probe, one row.
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            // A missing or NULL probe value reads as not 1, so the snapshot is then marked
            // incomplete rather than failing.
            var complete = SqlExec.GetInt32OrNull(reader, 0) == 1;

            // Second result set: the counts.
            await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);

            var tables = new List<TableRowCount>();
            // A database with no user tables yields an empty list and a TotalRows of 0.
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A NULL sum becomes 0 rather than an error, so the table still appears in the
                // snapshot.
                tables.Add(new TableRowCount(reader.GetString(0), reader.GetString(1), SqlExec.GetInt64OrZero(reader, 2)));
            }

            return new RowCountSnapshot(tables, complete);
        }, cancellationToken).ConfigureAwait(false);
    }
}
