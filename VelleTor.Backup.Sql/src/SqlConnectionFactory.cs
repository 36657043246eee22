/*
 * Validates SQL Server connection settings when the factory is built, then builds connection
 * strings that never contain a password. For SQL authentication, every connection gets a
 * SqlCredential resolved from the secret store on first use and cached under a lock for the
 * factory's lifetime. OpenAsync opens a connection and, if opening fails, disposes it and
 * translates SqlException into a diagnosable error.
 */
using Microsoft.Data.SqlClient;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;
using VelleTor.Core;

namespace VelleTor.Backup.Sql;

/// <summary>Creates validated <see cref="SqlConnection" />s. The password is resolved once, on first use.</summary>
public sealed class SqlConnectionFactory
{
    /// <summary>Included in <c>sys.dm_exec_sessions.program_name</c>.</summary>
    public const string ApplicationName = "VelleTor";

    /// <summary>
    /// May be null, which only matters for SQL authentication. In that case GetCredential throws
    /// when the first connection is created, not at construction.
    /// </summary>
    private readonly Func<string, Secret>? _secretResolver;
    private SqlCredential? _credential; // cached so the secret is not resolved more than once
    /// <summary>
    /// Guards _credential so that concurrent first connections call the resolver only once.
    /// </summary>
    private readonly Lock _credentialLock = new();

    public SqlConnectionFactory(SqlConnectionOptions options, Func<string, Secret>? secretResolver = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        Options = options;
        _secretResolver = secretResolver;

        // Invalid settings stop construction with an SQL-1007 error that names the first failing
        // setting.
        Validate(options);
    }

    public SqlConnectionOptions Options { get; }

    public string Server => Options.Server;

    /// <summary>
    /// The identity SQL Server records for sessions: for SQL auth the
    /// configured login, for Windows auth the current OS account. Used to
    /// explain login-failed errors.
    /// </summary>
    public string LoginDisplayName => Options.Authentication == SqlAuthMode.Sql
        ? Options.UserName!
        : Environment.UserDomainName + "\\" + Environment.UserName;

    public static void Validate(SqlConnectionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(options.Server))
        {
            throw Invalid(nameof(SqlConnectionOptions.Server));
        }

        // Enum.IsDefined rejects numeric values cast to the enum that have no defined member.
        if (!Enum.IsDefined(options.Authentication))
        {
            throw Invalid(nameof(SqlConnectionOptions.Authentication));
        }

        if (!Enum.IsDefined(options.Encrypt))
        {
            throw Invalid(nameof(SqlConnectionOptions.Encrypt));
        }

        // The accepted range is 1 to 600 seconds inclusive.
        if (options.ConnectTimeoutSeconds is < 1 or > 600)
        {
            throw Invalid(nameof(SqlConnectionOptions.ConnectTimeoutSeconds));
        }

        // UserName and PasswordSecretName are checked only for SQL authentication, so Windows
        // authentication ignores them.
        if (options.Authentication == SqlAuthMode.Sql)
        {
            if (string.IsNullOrWhiteSpace(options.UserName))
            {
                throw Invalid(nameof(SqlConnectionOptions.UserName));
            }

            if (string.IsNullOrWhiteSpace(options.PasswordSecretName))
            {
                throw Invalid(nameof(SqlConnectionOptions.PasswordSecretName));
            }
        }
    }

    /// <summary>
    /// Builds the ADO.NET connection string, password deliberately excluded:
    /// credentials are passed as a <see cref="SqlCredential" /> and never saved
    /// in the connection string.
    /// </summary>
    public string BuildConnectionString(string? database = null)
    {
        // Any Encrypt value other than Mandatory or Strict maps to Optional. A null or empty
        // database selects master.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Options.Server.Trim(),
            ApplicationName = ApplicationName,
            IntegratedSecurity = Options.Authentication == SqlAuthMode.Windows,
            Encrypt = Options.Encrypt switch
            {
                SqlEncryptMode.Mandatory => SqlConnectionEncryptOption.Mandatory,
                SqlEncryptMode.Strict => SqlConnectionEncryptOption.Strict,
                _ => SqlConnectionEncryptOption.Optional,
            },
            TrustServerCertificate = Options.TrustServerCertificate,
            ConnectTimeout = Options.ConnectTimeoutSeconds,
            PersistSecurityInfo = false,
            MultipleActiveResultSets = false,
            InitialCatalog = string.IsNullOrEmpty(database) ? "master" : database,
        };

        return builder.ConnectionString;
    }

    public SqlConnection CreateConnection(string? database = null)
    {
        var connection = new SqlConnection(BuildConnectionString(database));

        // Windows authentication relies on IntegratedSecurity from the connection string and gets
        // no credential.
        if (Options.Authentication == SqlAuthMode.Sql)
        {
            connection.Credential = GetCredential();
        }

        return connection;
    }

    /// <summary>Opens a connection, translating failures to diagnosable exceptions carrying the attempted server.</summary>
    public async Task<SqlConnection> OpenAsync(string? database = null, CancellationToken cancellationToken = default)
    {
        var connection = CreateConnection(database);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch (SqlException ex)
        {
            // The connection is disposed before translation so a failed open does not leak it. The
            // error context carries LoginDisplayName to help explain login failures.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw SqlErrorTranslator.Translate(ex, new SqlErrorContext(
                SqlOperation.Connect, Server, database, LoginName: LoginDisplayName), cancellationToken);
        }
        catch
        {
            // Non-SQL failures, including cancellation, are rethrown unchanged after disposal.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private SqlCredential GetCredential()
    {
        using (_credentialLock.EnterScope())
        {
            // This check sits inside the lock, so a second caller reuses the credential built by
            // the first one.
            if (_credential is not null)
            {
                return _credential;
            }

            if (_secretResolver is null)
            {
                throw new InvalidOperationException("A secret resolver is required for SQL Server authentication.");
            }

            var secret = _secretResolver(Options.PasswordSecretName!);

            // SqlCredential only accepts a read-only SecureString, so the characters are copied in
            // and the string is sealed with MakeReadOnly.
            var password = new System.Security.SecureString();
            foreach (var chr in secret.Reveal())
            {
                password.AppendChar(chr);
            }
            password.MakeReadOnly();

            // Once cached, the credential is kept, so a later change to the stored secret is not
            // picked up by this factory.
            _credential = new SqlCredential(Options.UserName!, password);
            return _credential;
        }
    }

    private static SdlException Invalid(string setting)
        => new(
            new LocalizedMessage("SQL-1007", setting),
            $"SQL connection setting '{setting}' is missing or invalid.");
}
