using System.Globalization;
using System.Text.Json.Serialization;
using VelleTor.Core.Modules;

namespace VelleTor.Modules.Analysis;

/// <summary>How the health scan authenticates to the server it inspects.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AnalysisAuthMode
{
    /// <summary>
    /// Uses UserName and the password named by PasswordSecretName.
    /// </summary>
    Sql,
    /// <summary>
    /// Uses the agent process's Windows identity; UserName and the password are not used.
    /// </summary>
    Integrated,
}

/// <summary>
/// TLS behavior for the connection the health scan opens, stated rather than inherited.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AnalysisEncryptMode
{
    /// <summary>
    /// Maps to SqlClient's Encrypt options: Optional lets the server decide, Mandatory requires
    /// encryption, Strict uses TDS 8 with certificate validation.
    /// </summary>
    Optional,
    Mandatory,
    Strict,
}

/// <summary>
/// The connection and authentication settings of the health-analysis feature. Only a
/// SQL login password is secret: it lives in the secret store, referenced here by name.
/// </summary>
public sealed class AnalysisConnectionOptions
{
    /// <summary>The 15 seconds SqlClient itself defaults to, stated here instead of inherited.</summary>
    public const int DefaultConnectTimeoutSeconds = 15;

    /// <summary>The server instance to inspect, for example <c>HOST\INSTANCE</c> or <c>HOST,1433</c>.</summary>
    public string Server { get; set; } = "localhost";

    /// <summary>
    /// Sql by default, so a new configuration needs a login and a stored password before it can
    /// connect.
    /// </summary>
    public AnalysisAuthMode Authentication { get; set; } = AnalysisAuthMode.Sql;

    /// <summary>The SQL login; used only with <see cref="AnalysisAuthMode.Sql"/>.</summary>
    public string? UserName { get; set; }

    /// <summary>
    /// The name of the stored secret that holds the <c>UserName</c> password — a
    /// reference, never the password itself, so the configuration file holds no secret.
    /// </summary>
    public string? PasswordSecretName { get; set; }

    /// <summary>Stated, not inherited — see <see cref="AnalysisEncryptMode"/>.</summary>
    public AnalysisEncryptMode Encrypt { get; set; } = AnalysisEncryptMode.Optional;

    /// <summary>Trusts the presented server certificate even when it is self-signed or unvalidated.</summary>
    public bool TrustServerCertificate { get; set; } = true;

    /// <summary>Session time to open, seconds.</summary>
    public int ConnectTimeoutSeconds { get; set; } = DefaultConnectTimeoutSeconds;

    /// <inheritdoc />
    /// <remarks>Carries no password — neither the stored secret's value nor anything else.</remarks>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"Server={Server}; Authentication={Authentication}; User={(Authentication == AnalysisAuthMode.Sql ? UserName : "(windows)")}; Encrypt={Encrypt}; TrustServerCertificate={TrustServerCertificate}; ConnectTimeout={ConnectTimeoutSeconds}");
}

/// <summary>
/// Options for the health-analysis module's single scan job.
/// </summary>
public sealed class AnalysisOptions : ModuleOptions
{
    /// <summary>
    /// The conventional name under which the operator's SQL login password is stored in
    /// the secret store — a convention, not a requirement: the connection reads
    /// whichever name this points at.
    /// </summary>
    public const string SqlPasswordSecretName = "analysis.sql.password";

    /// <summary>Once a week, Sunday 03:00.</summary>
    public const string DefaultSchedule = "0 3 * * 0";

    /// <summary>The instance the scan inspects.</summary>
    public AnalysisConnectionOptions Connection { get; set; } = new();

    /// <summary>
    /// Five-field cron expression.
    /// </summary>
    public string Schedule { get; set; } = DefaultSchedule;

    /// <summary>
    /// Whether the scan inspects index fragmentation.
    /// </summary>
    public bool FragmentationCheck { get; set; } = true;

    /// <summary>Database names the scan must skip.</summary>
    public List<string> ExcludeDatabases { get; set; } = [];
}
