using System.Security.Cryptography;
using VelleTor.Core.Config;
using VelleTor.Core.Modules;
using VelleTor.Core.Security;
using VelleTor.Modules.Analysis;
using VelleTor.Modules.Backup;
using VelleTor.Modules.Sample;

namespace VelleTor;

internal static class InstalledModules
{
    /// <summary>
    /// Reads the root from VELLETOR_ROOT only; unlike the command line, a --root option is not
    /// considered here.
    /// </summary>
    public static IReadOnlyList<IModule> Create()
        => Create(new AgentPaths(Environment.GetEnvironmentVariable("VELLETOR_ROOT")));

    public static IReadOnlyList<IModule> Create(AgentPaths paths)
    {
        // One vault serves every module; its secrets are bound to the machine scope, so any
        // account on the same computer can read them but another computer cannot.
        var vault = new SecretVault(paths.SecretsFile, DataProtectionScope.LocalMachine);
        return
        [
            new SampleModule(),
            new BackupModule(BackupServices.Create(paths, vault.Get)),
            new AnalysisModule(AnalysisServices.Create(paths, vault.Get)),
        ];
    }
}
