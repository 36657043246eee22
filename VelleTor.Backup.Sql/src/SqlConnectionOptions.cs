using System.Globalization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Connection parameters for SQL Server. No password value lives here:
/// <see cref="PasswordSecretName" /> is a vault reference that is resolved
/// lazily when a connection is first created.
/// </summary>
public sealed class SqlConnectionOptions
{
    /// <summary>
    /// Being const, this value is copied into referencing assemblies at compile time, so changing
    /// it requires rebuilding them.
    /// </summary>
    public const int DefaultConnectTimeoutSeconds = 15;

    /// <summary>Server name or instance, e.g. <c>localhost</c>, <c>(local)\SQLEXPRESS</c>.</summary>
    public string Server { get; set; } = "localhost";

    public SqlAuthMode Authentication { get; set; }

    /// <summary>Login name; only meaningful with <see cref="SqlAuthMode.Sql" />.</summary>
    public string? UserName { get; set; }

    /// <summary>
    /// Name of the entry in the secret store holding the password; required
    /// with <see cref="SqlAuthMode.Sql" />.
    /// </summary>
    public string? PasswordSecretName { get; set; }

    public SqlEncryptMode Encrypt { get; set; }

    /// <summary>
    /// Accepts the server's self-signed certificate. On by default because a
    /// local Express instance almost never has a trusted certificate
    /// installed, and a setup that cannot connect does not back anything up.
    /// </summary>
    public bool TrustServerCertificate { get; set; } = true;

    public int ConnectTimeoutSeconds { get; set; } = DefaultConnectTimeoutSeconds;

    /// <summary>Passwords never appear here.</summary>
    public override string ToString()
    {
        // The string is formatted with the invariant culture, so it reads the same on every
        // machine. UserName is shown only in Sql mode; any other mode prints "(windows)" even when
        // UserName is set. PasswordSecretName is never included.
        return string.Create(CultureInfo.InvariantCulture,
            $"Server={Server}; Authentication={Authentication}; User={(Authentication == SqlAuthMode.Sql ? UserName : "(windows)")}; Encrypt={Encrypt}; TrustServerCertificate={TrustServerCertificate}; ConnectTimeout={ConnectTimeoutSeconds}");
    }
}
