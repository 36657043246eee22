/*
 * Creates SqlClient connections from options that are validated when the factory is built. The
 * connection string fixes the master catalog, disables pooling and MARS, never persists security
 * info, and uses the configured timeout and encryption, with modes other than Mandatory and Strict
 * mapped to Optional. For SQL authentication, CreateConnection attaches a SqlCredential. That
 * credential is built on first use from the resolved password secret, under a lock, and is then
 * shared by later connections from the same factory.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using VelleTor.Core;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Modules.Analysis;

/// <summary>Creates fail-fast, non-pooled SqlConnections with an explicit SDL application name.</summary>
internal sealed class AnalysisConnectionFactory
{
    /// <summary>Client SQL 使用的应用名；连接诊断以它定位 SDL / Client SQL。</summary>
    public const string ApplicationName = "VelleTor-Analysis";

    private readonly Func<string, Secret>? _secretResolver;
    private readonly Lock _credentialLock = new();
    /// <summary>
    /// Cached credential; null until the first SQL-authenticated connection, then reused. It is
    /// read and written only under _credentialLock.
    /// </summary>
    private SqlCredential? _credential;

    public AnalysisConnectionFactory(AnalysisConnectionOptions options, Func<string, Secret>? secretResolver = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        Options = options;
        _secretResolver = secretResolver;
        // Bad options throw SdlException here, so a factory never exists with a blank server, an
        // undefined mode or an out-of-range timeout.
        Validate(options);
    }

    public AnalysisConnectionOptions Options { get; }
    public string Server => Options.Server;

    /// <summary>Rejects missing or invalid connection options.</summary>
    public static void Validate(AnalysisConnectionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.Server)) throw Invalid("Server");
        if (!Enum.IsDefined(options.Authentication)) throw Invalid("Authentication");
        if (!Enum.IsDefined(options.Encrypt)) throw Invalid("Encrypt");
        // Accepts 1 to 600 seconds inclusive; 0, which SqlClient treats as no limit, is rejected.
        if (options.ConnectTimeoutSeconds is < 1 or > 600) throw Invalid("ConnectTimeoutSeconds");
        if (options.Authentication == AnalysisAuthMode.Sql)
        {
            if (string.IsNullOrWhiteSpace(options.UserName)) throw Invalid("UserName");
            if (string.IsNullOrWhiteSpace(options.PasswordSecretName)) throw Invalid("PasswordSecretName");
        }
    }

    /// <summary>SqlClient connection string; master is only the safe server probe database.</summary>
    public string BuildConnectionString() => new SqlConnectionStringBuilder
    {
        DataSource = Options.Server.Trim(),
        ApplicationName = ApplicationName,
        IntegratedSecurity = Options.Authentication == AnalysisAuthMode.Integrated,
        Encrypt = Options.Encrypt switch
        {
            AnalysisEncryptMode.Mandatory => SqlConnectionEncryptOption.Mandatory,
            AnalysisEncryptMode.Strict => SqlConnectionEncryptOption.Strict,
            _ => SqlConnectionEncryptOption.Optional
        },
        TrustServerCertificate = Options.TrustServerCertificate,
        ConnectTimeout = Options.ConnectTimeoutSeconds,
        PersistSecurityInfo = false,
        MultipleActiveResultSets = false,
        Pooling = false,
        InitialCatalog = "master"
    }.ConnectionString;

    public SqlConnection CreateConnection()
    {
        SqlConnection connection = new(BuildConnectionString());
        if (Options.Authentication == AnalysisAuthMode.Sql) connection.Credential = GetCredential();
        return connection;
    }

    private SqlCredential GetCredential()
    {
        using Lock.Scope scope = _credentialLock.EnterScope();
        if (_credential is not null) return _credential;
        // A missing resolver is only detected when the first SQL-authenticated connection is
        // created, not by the constructor.
        if (_secretResolver is null) throw new InvalidOperationException("A secret resolver is required for SQL Server authentication.");
        // The null-forgiving names rely on Validate having required UserName and
        // PasswordSecretName for SQL mode.
        Secret secret = _secretResolver(Options.PasswordSecretName!);
        System.Security.SecureString password = new();
        foreach (char character in secret.Reveal()) password.AppendChar(character);
        // SqlCredential rejects a password SecureString that is not read-only.
        password.MakeReadOnly();
        _credential = new SqlCredential(Options.UserName!, password);
        return _credential;
    }

    private static SdlException Invalid(string setting) => new(new LocalizedMessage(AnalysisMessages.ConnectionSettingInvalid, setting), "Analysis connection setting '" + setting + "' is missing or invalid.");
}
