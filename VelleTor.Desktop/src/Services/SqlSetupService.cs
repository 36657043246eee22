using System.Data;
using System.Security.AccessControl;
using Microsoft.Data.SqlClient;
using VelleTor.Backup.Sql;
using VelleTor.Core;
using VelleTor.Core.Security;

namespace VelleTor.Desktop.Services;

/// <summary>How a shared (UNC) staging folder answered the check.</summary>
public enum StagingCheckStatus
{
    /// <summary>This machine wrote a file there and SQL Server saw it.</summary>
    Ok,

    /// <summary>This machine wrote a file there; SQL Server could not be asked whether it sees it.</summary>
    SqlUnverified,

    /// <summary>This machine wrote a file there, and SQL Server does not see it.</summary>
    SqlCannotReach,

    /// <summary>This machine cannot write there.</summary>
    NotWritable,
}

/// <summary>The outcome of <see cref="SqlSetupService.CheckSharedStagingAsync"/>.</summary>
/// <param name="Status">What the check found.</param>
/// <param name="EngineAccount">The SQL Server service account, when the server names it.</param>
public sealed record StagingCheck(StagingCheckStatus Status, string? EngineAccount);

/// <summary>
/// What the desktop asks of SQL Server while setting up: the database list, the rights check,
/// the engine's account, and the grants for the agent service. The reading goes through the SQL
/// library (<see cref="DatabaseCatalog"/>, <see cref="PermissionChecker"/>, <see cref="ServerProbe"/>).
/// </summary>
public sealed class SqlSetupService
{
    /// <summary>The login the agent service connects with under Windows authentication.</summary>
    public const string ServiceLogin = "NT SERVICE\\VelleTor";

    /// <summary>Creates the service login when missing, then server-wide rights: sysadmin, or the minimal set.</summary>
    private const string ServerGrants =
        """
        DECLARE @q nvarchar(300) = QUOTENAME(@login);
        IF SUSER_ID(@login) IS NULL EXEC (N'CREATE LOGIN ' + @q + N' FROM WINDOWS;');
        IF @sysadmin = 1
            EXEC (N'ALTER SERVER ROLE [sysadmin] ADD MEMBER ' + @q + N';');
        ELSE
        BEGIN
            EXEC (N'GRANT CREATE ANY DATABASE TO ' + @q + N';');
            EXEC (N'GRANT VIEW SERVER STATE TO ' + @q + N';');
            IF @control = 1 EXEC (N'GRANT CONTROL SERVER TO ' + @q + N';');
        END
        """;

    /// <summary>Runs <c>@stmt</c> inside database <c>@db</c> with the login and the view switch.</summary>
    private const string InDatabase =
        """
        DECLARE @proc nvarchar(300) = QUOTENAME(@db) + N'.sys.sp_executesql';
        EXEC @proc @stmt, N'@login nvarchar(128), @view bit', @login, @view;
        """;

    /// <summary>The user in a database, in db_backupoperator, with VIEW DEFINITION for the restore test.</summary>
    private const string DatabaseGrants =
        """
        DECLARE @q nvarchar(300) = QUOTENAME(@login);
        IF DATABASE_PRINCIPAL_ID(@login) IS NULL EXEC (N'CREATE USER ' + @q + N' FOR LOGIN ' + @q + N';');
        EXEC (N'ALTER ROLE [db_backupoperator] ADD MEMBER ' + @q + N';');
        IF @view = 1 EXEC (N'GRANT VIEW DEFINITION TO ' + @q + N';');
        """;

    /// <summary>The user in msdb, reading the backup history.</summary>
    private const string HistoryGrants =
        """
        DECLARE @q nvarchar(300) = QUOTENAME(@login);
        IF DATABASE_PRINCIPAL_ID(@login) IS NULL EXEC (N'CREATE USER ' + @q + N' FOR LOGIN ' + @q + N';');
        EXEC (N'GRANT SELECT ON [dbo].[backupset] TO ' + @q + N';');
        EXEC (N'GRANT SELECT ON [dbo].[backupmediafamily] TO ' + @q + N';');
        """;

    /// <summary>Whether the engine sees a file: the first column of xp_fileexist is 1 when it does.</summary>
    private const string FileExists = "EXEC master.dbo.xp_fileexist @path;";

    /// <summary>The server's facts: name, version, edition.</summary>
    public Task<ServerInfo> ProbeAsync(SqlConnectionOptions connection, Func<string, Secret> secrets,
        CancellationToken cancellationToken = default)
        => new ServerProbe(new SqlConnectionFactory(connection, secrets)).ProbeAsync(cancellationToken);

    /// <summary>The databases of the instance.</summary>
    public async Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(SqlConnectionOptions connection,
        Func<string, Secret> secrets, CancellationToken cancellationToken = default)
    {
        var factory = new SqlConnectionFactory(connection, secrets);
        var server = await new ServerProbe(factory).ProbeAsync(cancellationToken);
        return await new DatabaseCatalog(factory).ListAsync(server, cancellationToken);
    }

    /// <summary>The rights of the configured login for <paramref name="databaseNames"/>.</summary>
    public Task<PermissionReport> CheckPermissionsAsync(SqlConnectionOptions connection, Func<string, Secret> secrets,
        IReadOnlyCollection<string> databaseNames, CancellationToken cancellationToken = default)
        => new PermissionChecker(new SqlConnectionFactory(connection, secrets)).CheckAsync(databaseNames, cancellationToken);

    /// <summary>The account the SQL Server engine runs under; null when the server does not say.</summary>
    public Task<string?> GetEngineServiceAccountAsync(SqlConnectionOptions connection, Func<string, Secret> secrets,
        CancellationToken cancellationToken = default)
        => new ServerProbe(new SqlConnectionFactory(connection, secrets)).ReadServiceAccountAsync(cancellationToken);

    /// <summary>
    /// Gives the agent service's login what the backup needs, as the permission check's fix
    /// scripts do: sysadmin, or CREATE ANY DATABASE and VIEW SERVER STATE (and CONTROL SERVER for
    /// the restore test), the backup history in msdb, and db_backupoperator in each database and in
    /// model (VIEW DEFINITION with it for the restore test).
    /// </summary>
    public async Task GrantServiceAccountAsync(SqlConnectionOptions connection, Func<string, Secret> secrets,
        IReadOnlyList<string> databases, bool sysadmin, bool restoreTestView = false, bool controlServer = false,
        CancellationToken cancellationToken = default)
    {
        var factory = new SqlConnectionFactory(connection, secrets);
        var context = new SqlErrorContext(SqlOperation.Query, factory.Server, LoginName: ServiceLogin);
        await RunAsync(factory, context, async sql =>
        {
            using (var command = Command(sql, ServerGrants))
            {
                Text(command, "@login", ServiceLogin, 128);
                command.Parameters.AddWithValue("@sysadmin", sysadmin);
                command.Parameters.AddWithValue("@control", controlServer);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // A sysadmin needs nothing in the databases.
            if (sysadmin)
                return true;
            await InDatabaseAsync(sql, "msdb", HistoryGrants, false, cancellationToken);
            foreach (var database in databases.Append("model").Distinct(StringComparer.OrdinalIgnoreCase))
                await InDatabaseAsync(sql, database, DatabaseGrants, restoreTestView, cancellationToken);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Checks a shared staging folder from both sides: this machine writes a file there, and SQL
    /// Server is asked whether it sees it.
    /// </summary>
    public async Task<StagingCheck> CheckSharedStagingAsync(SqlConnectionOptions connection, Func<string, Secret> secrets,
        string path, CancellationToken cancellationToken = default)
    {
        var account = await GetEngineServiceAccountAsync(connection, secrets, cancellationToken);
        var probe = Path.Combine(path, $"velletor-check-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(probe, []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new StagingCheck(StagingCheckStatus.NotWritable, account);
        }

        try
        {
            var factory = new SqlConnectionFactory(connection, secrets);
            var context = new SqlErrorContext(SqlOperation.Query, factory.Server, Path: path);
            var seen = await RunAsync(factory, context, async sql =>
            {
                using var command = Command(sql, FileExists);
                Text(command, "@path", probe, 1024);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                return await reader.ReadAsync(cancellationToken) && !reader.IsDBNull(0) && Convert.ToInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) == 1;
            }, cancellationToken);
            return new StagingCheck(seen ? StagingCheckStatus.Ok : StagingCheckStatus.SqlCannotReach, account);
        }
        catch (SdlException)
        {
            // Asking needs rights the login may not have: the folder works from here at least.
            return new StagingCheck(StagingCheckStatus.SqlUnverified, account);
        }
        finally
        {
            try { File.Delete(probe); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Gives <paramref name="account"/> modify rights on <paramref name="path"/> (created when missing), down the tree.</summary>
    public static void GrantFolderWrite(string path, string account)
    {
        var folder = Directory.CreateDirectory(path);
        var security = folder.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        folder.SetAccessControl(security);
    }

    private static async Task InDatabaseAsync(SqlConnection sql, string database, string statement,
        bool view, CancellationToken cancellationToken)
    {
        using var command = Command(sql, InDatabase);
        Text(command, "@db", database, 128);
        Text(command, "@stmt", statement, -1);
        Text(command, "@login", ServiceLogin, 128);
        command.Parameters.AddWithValue("@view", view);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Opens a connection, runs <paramref name="action"/> on it, and turns SQL errors into the library's messages.</summary>
    private static async Task<T> RunAsync<T>(SqlConnectionFactory factory, SqlErrorContext context,
        Func<SqlConnection, Task<T>> action, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(null, cancellationToken);
        try
        {
            return await action(connection);
        }
        catch (SqlException exception)
        {
            throw SqlErrorTranslator.Translate(exception, context, cancellationToken);
        }
    }

    private static SqlCommand Command(SqlConnection connection, string text)
        => new(text, connection) { CommandType = CommandType.Text, CommandTimeout = 60 };

    private static void Text(SqlCommand command, string name, string value, int size)
        => command.Parameters.Add(new SqlParameter(name, SqlDbType.NVarChar, size) { Value = value });
}
