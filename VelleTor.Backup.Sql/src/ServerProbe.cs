/*
 * Detects a SQL Server instance's properties and looks up its service account. ProbeAsync opens
 * one connection through SqlExec.RunAsync and reads a single row of server properties into a
 * ServerInfo, filling in defaults where columns are NULL. If that row reports that
 * sys.dm_os_host_info exists, it queries the host platform on the same connection. Otherwise the
 * platform stays Windows. ReadServiceAccountAsync uses a connection of its own and turns an
 * SdlException into null unless cancellation was requested.
 */
using VelleTor.Core;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Reads <see cref="ServerInfo"/> and the SQL Server service account in separate short
/// connections so a permission problem on <c>sys.dm_server_services</c> cannot break server
/// detection.
/// </summary>
public sealed class ServerProbe
{
    /// <summary>
    /// Shared by both probes, and factory.Server supplies both the error context and the fallback
    /// server name.
    /// </summary>
    private readonly SqlConnectionFactory factory;

    /// <summary>
    /// ProbeAsync reads the columns by ordinal, so their order is fixed. Ordinal 8 is an existence
    /// flag for sys.dm_os_host_info rather than a server property, and ordinal 9 fills
    /// PhysicalNetBios. IsHadrEnabled goes through ISNULL, so a NULL property arrives as 0.
    /// </summary>
    private const string PropertiesQuery = """
        SELECT
            CAST(@@SERVERNAME AS nvarchar(256)),
            CAST(SERVERPROPERTY('MachineName') AS nvarchar(256)),
            CAST(SERVERPROPERTY('InstanceName') AS nvarchar(256)),
            CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)),
            CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(128)),
            CAST(SERVERPROPERTY('Edition') AS nvarchar(256)),
            CAST(SERVERPROPERTY('EngineEdition') AS int),
            CAST(ISNULL(SERVERPROPERTY('IsHadrEnabled'), 0) AS int),
            CASE WHEN OBJECT_ID(N'sys.dm_os_host_info') IS NULL THEN 0 ELSE 1 END,
            CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS nvarchar(256));
        """;

    /// <summary>
    /// Runs only when ordinal 8 of PropertiesQuery returned 1, so servers that lack the view never
    /// see this query.
    /// </summary>
    private const string HostPlatformQuery = """
        SELECT TOP (1) host_platform FROM sys.dm_os_host_info;
        """;

    /// <summary>
    /// The ORDER BY makes TOP (1) pick the same row each time when several service names match the
    /// pattern.
    /// </summary>
    private const string ServiceAccountQuery = """
        SELECT TOP (1) service_account FROM sys.dm_server_services WHERE servicename LIKE @pattern ORDER BY servicename;
        """;

    public ServerProbe(SqlConnectionFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>
    /// Read-only lookup of the instance's SQL Server service account. Returns <c>null</c> when
    /// it is not available — plain login users cannot see it, and the check never fails a run.
    /// </summary>
    public async Task<string?> ReadServiceAccountAsync(
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(factory);

        try
        {
            var context = new SqlErrorContext(
                SqlOperation.Query, factory.Server, null, null, null);

            return await SqlExec.RunAsync(
                factory,
                context,
                async connection =>
                {
                    using var command = SqlExec.Command(connection, ServiceAccountQuery);
                    // The pattern matches any service name that starts with "SQL Server (", for
                    // example "SQL Server (MSSQLSERVER)". The 128 is the parameter's size.
                    SqlExec.AddText(command, "@pattern", "SQL Server (%", 128);

                    var value = await command.ExecuteScalarAsync(cancellationToken)
                        .ConfigureAwait(false);

                    // A DBNull, a missing row or a whitespace-only value all become null, and any
                    // other string is returned trimmed.
                    return value is string account && !string.IsNullOrWhiteSpace(account)
                        ? account.Trim()
                        : null;
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (SdlException) when (!cancellationToken.IsCancellationRequested)
        {
            // Because of the filter, an exception raised while the token is cancelled propagates
            // instead of being hidden as null.
            return null;
        }
    }

    public async Task<ServerInfo> ProbeAsync(CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(factory);

        var context = new SqlErrorContext(SqlOperation.Query, factory.Server, null, null, null);

        return await SqlExec.RunAsync(
            factory,
            context,
            async connection =>
            {
                ServerInfo info;
                bool hostInfoExists;
                using (var command = SqlExec.Command(connection, PropertiesQuery))
                {
                    var reader = await command.ExecuteReaderAsync(cancellationToken)
                        .ConfigureAwait(false);

                    await using (reader.ConfigureAwait(false))
                    {
                        // The result of ReadAsync is ignored because the query has no FROM clause
                        // and so yields exactly one row.
                        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);

                        // HostPlatform is provisional and may be replaced after the reader closes.
                        // A NULL ProductVersion becomes "0" and a NULL server name falls back to
                        // factory.Server.
                        info = new ServerInfo(
                            ServerName: SqlExec.GetStringOrNull(reader, 0) ?? factory.Server,
                            MachineName: SqlExec.GetStringOrNull(reader, 1) ?? string.Empty,
                            InstanceName: SqlExec.GetStringOrNull(reader, 2) ?? string.Empty,
                            ProductVersion: SqlExec.GetStringOrNull(reader, 3) ?? "0",
                            ProductLevel: SqlExec.GetStringOrNull(reader, 4) ?? string.Empty,
                            Edition: SqlExec.GetStringOrNull(reader, 5) ?? string.Empty,
                            EngineEdition: SqlExec.GetInt32OrNull(reader, 6) ?? 0,
                            IsHadrEnabled: SqlExec.GetInt32OrNull(reader, 7) == 1,
                            HostPlatform: HostPlatform.Windows,
                            PhysicalNetBios: SqlExec.GetStringOrNull(reader, 9));

                        // The flag is captured inside the block so that the reader is disposed
                        // before ReadHostPlatformAsync runs a second command on the same
                        // connection.
                        hostInfoExists = SqlExec.GetInt32OrNull(reader, 8) == 1;
                    }
                }

                if (hostInfoExists)
                {
                    // The with-expression produces a copy of the record that differs only in
                    // HostPlatform.
                    info = info with
                    {
                        HostPlatform = await ReadHostPlatformAsync(connection, cancellationToken)
                            .ConfigureAwait(false),
                    };
                }

                return info;
            },
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task<HostPlatform> ReadHostPlatformAsync(
        Microsoft.Data.SqlClient.SqlConnection connection,
        CancellationToken cancellationToken)
    {
        try
        {
            using var command = SqlExec.Command(connection, HostPlatformQuery);
            var value = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);

            // Only "Linux", in any letter case, maps to Linux. Null, DBNull and every other value
            // map to Windows.
            return string.Equals(value as string, "Linux", StringComparison.OrdinalIgnoreCase)
                ? HostPlatform.Linux
                : HostPlatform.Windows;
        }
        catch (Microsoft.Data.SqlClient.SqlException) when (!cancellationToken.IsCancellationRequested)
        {
            // Windows is the conservative default when the host platform cannot be read.
            return HostPlatform.Windows;
        }
    }
}
