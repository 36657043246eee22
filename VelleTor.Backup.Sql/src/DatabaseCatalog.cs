using Microsoft.Data.SqlClient;
using System.Data;
using System.Runtime.CompilerServices;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Reads the database list of a SQL Server instance as <see cref="DatabaseInfo"/> facts for the
/// pure <see cref="DatabaseSelector"/>: database_id, state, recovery model, read-only/standby,
/// user access, source (snapshot) and replica flags, size, and — for AlwaysOn members — the
/// availability-group preferred/role facts.
/// Snapshots are included (flagged IsDatabaseSnapshot).
/// </summary>
public sealed class DatabaseCatalog
{
    private readonly SqlConnectionFactory _factory;

    // Database list joined with the data and log sizes summed from sys.master_files.
    private const string DatabasesQuery =
        """
        SELECT d.database_id, d.name, d.state_desc, d.recovery_model_desc, d.is_read_only, d.is_in_standby,
               d.user_access_desc,
               CASE WHEN d.source_database_id IS NULL THEN 0 ELSE 1 END,
               CASE WHEN d.replica_id IS NULL THEN 0 ELSE 1 END,
               mf.data_pages * CAST(8192 AS bigint),
               mf.log_pages * CAST(8192 AS bigint)
        FROM sys.databases AS d
        LEFT JOIN (
            SELECT database_id,
                   SUM(CASE WHEN type = 1 THEN 0 ELSE CAST(size AS bigint) END) AS data_pages,
                   SUM(CASE WHEN type = 1 THEN CAST(size AS bigint) ELSE 0 END) AS log_pages
            FROM sys.master_files
            GROUP BY database_id
        ) AS mf ON mf.database_id = d.database_id
        ORDER BY d.name;
        """;

    private const string PreferredReplicaQuery =
        """
        SELECT d.name, sys.fn_hadr_backup_is_preferred_replica(d.name)
        FROM sys.databases AS d
        WHERE d.replica_id IS NOT NULL;
        """;

    // Local replica rows only. When this query fails, the role fact stays unknown rather than
    // failing the whole catalog read.
    private const string ReplicaRoleQuery =
        """
        SELECT DB_NAME(drs.database_id), ars.role
        FROM sys.dm_hadr_database_replica_states AS drs
        JOIN sys.dm_hadr_availability_replica_states AS ars ON ars.replica_id = drs.replica_id
        WHERE drs.is_local = 1;
        """;

    /// <summary>Initializes the catalog for <paramref name="factory"/>.</summary>
    public DatabaseCatalog(SqlConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>Lists the databases of the instance with availability-group facts.</summary>
    public async Task<IReadOnlyList<DatabaseInfo>> ListAsync(ServerInfo server, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);
        // The error context carries the factory's server, not the server argument, which supplies
        // only the HADR flag.
        var context = new SqlErrorContext(SqlOperation.Query, _factory.Server);
        return await SqlExec.RunAsync<IReadOnlyList<DatabaseInfo>>(_factory, context, async connection =>
        {
            var databases = new List<DatabaseInfo>();
            using (var command = SqlExec.Command(connection, DatabasesQuery))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Sizes are null when sys.master_files has no row for the database (the LEFT
                    // JOIN finds nothing); pages are multiplied by 8192 bytes, so 1280 pages gives
                    // 10485760 bytes.
                    var dataSizeBytes = reader.IsDBNull(9) ? (long?)null : reader.GetInt64(9);
                    var logSizeBytes = reader.IsDBNull(10) ? (long?)null : reader.GetInt64(10);
                    databases.Add(new DatabaseInfo(
                        DatabaseId: reader.GetInt32(0),
                        Name: reader.GetString(1),
                        StateDesc: SqlExec.GetStringOrNull(reader, 2) ?? "UNKNOWN",
                        RecoveryModel: BackupTag.ParseRecoveryModel(SqlExec.GetStringOrNull(reader, 3)),
                        IsReadOnly: SqlExec.GetBoolOrFalse(reader, 4),
                        IsInStandby: SqlExec.GetBoolOrFalse(reader, 5),
                        UserAccessDesc: SqlExec.GetStringOrNull(reader, 6) ?? "MULTI_USER",
                        IsSnapshot: SqlExec.GetInt32OrNull(reader, 7) == 1,
                        IsAvailabilityGroupMember: SqlExec.GetInt32OrNull(reader, 8) == 1,
                        IsPreferredBackupReplica: true,
                        DataSizeBytes: dataSizeBytes,
                        LogSizeBytes: logSizeBytes));
                }
            }
            // Availability-group facts are read only when the server reports HADR enabled and at
            // least one database has a replica_id; otherwise every row keeps
            // IsPreferredBackupReplica true.
            if (server.IsHadrEnabled && databases.Any(d => d.IsAvailabilityGroupMember))
            {
                databases = await AddAvailabilityGroupFactsAsync(connection, databases, cancellationToken).ConfigureAwait(false);
            }
            return databases;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Lists the databases of the instance and applies a <see cref="DatabaseSelection"/>.</summary>
    public async Task<DatabaseSelectionResult> SelectAsync(DatabaseSelection selection, ServerInfo server, CancellationToken cancellationToken = default)
    {
        var databases = await ListAsync(server, cancellationToken).ConfigureAwait(false);
        return DatabaseSelector.Select(databases, selection);
    }

    // The function returns 1 when backups are preferred on the local replica; the role DMV tells
    // whether the local replica is a secondary (unknown when the role cannot be read).
    private static async Task<List<DatabaseInfo>> AddAvailabilityGroupFactsAsync(
        SqlConnection connection,
        List<DatabaseInfo> databases,
        CancellationToken cancellationToken)
    {
        // ReadPairsAsync always returns a dictionary, so the fallback only guards the type; a
        // failing preferred-replica query is not caught and fails the whole catalog read.
        var preferred = await ReadPairsAsync(connection, PreferredReplicaQuery, cancellationToken).ConfigureAwait(false)
            ?? new Dictionary<string, int>(StringComparer.Ordinal);
        Dictionary<string, int>? roles;
        try
        {
            roles = await ReadPairsAsync(connection, ReplicaRoleQuery, cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException) when (!cancellationToken.IsCancellationRequested)
        {
            roles = null;
        }

        return databases.Select(d =>
        {
            if (!d.IsAvailabilityGroupMember)
            {
                return d;
            }
            return d with
            {
                IsPreferredBackupReplica = !preferred.TryGetValue(d.Name, out var pref) || pref == 1,
                // Role 1 is treated as the primary; any other role marks a secondary. With no role
                // row, or when the role query failed, the fact stays null as unknown.
                IsAvailabilityGroupSecondary = roles is not null && roles.TryGetValue(d.Name, out var role)
                    ? role != 1
                    : null,
            };
        }).ToList();
    }

    private static async Task<Dictionary<string, int>> ReadPairsAsync(
        SqlConnection connection, string query, CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        using var command = SqlExec.Command(connection, query);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Rows whose name column is null, for example when DB_NAME cannot resolve an id, are
            // skipped because the dictionary needs a key.
            if (!reader.IsDBNull(0))
            {
                // A null function or role value maps to 0, which reads as not preferred and, for
                // roles, as secondary. A repeated name keeps the last row.
                result[reader.GetString(0)] = SqlExec.GetInt32OrNull(reader, 1) ?? 0;
            }
        }
        return result;
    }
}
