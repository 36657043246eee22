using VelleTor.Core.Config;
using VelleTor.Core.Modules;
using VelleTor.Core.Security;
using VelleTor.Modules.Analysis;
using VelleTor.Modules.Backup;
using VelleTor.Modules.Sample;

namespace VelleTor;

/// <summary>
/// The modules this edition installs. This is the entire size of the
/// platform: no registry, no discovery, just the feature set this
/// package ships.
/// </summary>
internal static class InstalledModules
{
    /// <summary>
    /// Resolves paths from the same environment variable Program.cs uses, for callers outside the
    /// host.
    /// </summary>
    public static IReadOnlyList<IModule> Create()
    {
        return Create(new AgentPaths(
            Environment.GetEnvironmentVariable("VELLETOR_ROOT")));
    }

    /// <summary>
    /// The vault's Get is passed as a delegate, so the modules never hold the vault itself and
    /// secrets are only looked up when a service asks for one.
    /// </summary>
    public static IReadOnlyList<IModule> Create(AgentPaths paths)
    {
        // Service secrets never live in config.json.
        var vault = new SecretVault(
            paths.SecretsFile,
            System.Security.Cryptography.DataProtectionScope.LocalMachine);
        return
        [
            new SampleModule(),
            new BackupModule(BackupServices.Create(
                paths,
                vault.Get)),
            new AnalysisModule(AnalysisServices.Create(
                paths,
                vault.Get))
        ];
    }
}
