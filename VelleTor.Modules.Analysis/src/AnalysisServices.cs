using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using VelleTor.Core.Config;
using VelleTor.Core.Licensing;
using VelleTor.Core.Security;

namespace VelleTor.Modules.Analysis;

/// <summary>
/// The shared, UI-independent state of the analysis module: the scan-history store,
/// the scan source factory and the license provider.
/// </summary>
public sealed class AnalysisServices
{
    /// <summary>The folder under the agent root that holds the module's data.</summary>
    public const string FolderName = "analysis";

    /// <summary>
    /// Built lazily and once, so reading the secrets file and creating the license service only
    /// happen when something first needs Default.
    /// </summary>
    private static readonly Lazy<AnalysisServices> DefaultInstance = new(CreateDefault);

    public static AnalysisServices Default => DefaultInstance.Value;

    /// <summary>
    /// Internal so that tests can supply their own source factory, store and license provider.
    /// </summary>
    internal AnalysisServices(
        AgentPaths paths,
        Func<AnalysisOptions, IScanSource> createSource,
        HealthScanStore store,
        ILicenseProvider license)
    {
        Paths = paths;
        CreateSource = createSource;
        Store = store;
        License = license;
    }

    public AgentPaths Paths { get; }

    /// <summary>
    /// The factory takes the options, but the production factory ignores them and uses only the
    /// secret resolver.
    /// </summary>
    internal Func<AnalysisOptions, IScanSource> CreateSource { get; }

    public HealthScanStore Store { get; }

    public ILicenseProvider License { get; set; }

    /// <summary>The module's folder under the agent root.</summary>
    public static string DirectoryOf(AgentPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // For example, a root of C:\Agent gives C:\Agent\analysis.
        return Path.Combine(paths.Root, FolderName);
    }

    /// <summary>
    /// The production wiring: a live <see cref="SqlScanSource"/>, a file-backed store
    /// under the module's folder, and the agent's license service.
    /// </summary>
    public static AnalysisServices Create(AgentPaths paths, Func<string, Secret> resolveSecret, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(resolveSecret);
        return new AnalysisServices(
            paths,
            _ => new SqlScanSource(resolveSecret),
            new HealthScanStore(DirectoryOf(paths)),
            LicenseService.Create(paths, clock));
    }

    private static AnalysisServices CreateDefault()
    {
        // A null argument leaves AgentPaths to choose its root itself.
        var paths = new AgentPaths(null);
        // Machine-scoped protection, so any account on the machine that runs the agent can read
        // the secrets back.
        var vault = new SecretVault(paths.SecretsFile, DataProtectionScope.LocalMachine);
        return Create(paths, vault.Get);
    }
}
