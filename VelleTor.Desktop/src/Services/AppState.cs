using System.Security.Cryptography;
using System.Text.Json;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;
using VelleTor.Core.Security;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.Services;

/// <summary>
/// The desktop's view of the agent's data root: the configuration with its backup section, the
/// secret vault, and the paths the agent reads. The desktop talks to the agent through these files.
/// </summary>
public sealed class AppState
{
    private AppState(AgentPaths paths, AgentConfig config, bool hasConfig)
    {
        Paths = paths;
        Config = config;
        HasConfig = hasConfig;
        // Machine scope, as the agent opens it, so the service can read what the desktop stores.
        Vault = new SecretVault(paths.SecretsFile, DataProtectionScope.LocalMachine);
        Backup = ReadBackup(config);
    }

    /// <summary>Loads the configuration of <paramref name="paths"/>; without a file, a new one in the machine's language.</summary>
    public static AppState Load(AgentPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var store = new ConfigStore(paths.ConfigFile);
        return store.Exists
            ? new AppState(paths, store.Load(), true)
            : new AppState(paths, new AgentConfig { Language = Ui.DefaultLanguage() }, false);
    }

    /// <summary>The backup module's own default section: switched off, no jobs, no targets.</summary>
    public static BackupOptions NewBackupOptions()
        => new BackupModule().CreateDefaultConfig().Deserialize<BackupOptions>(JsonDefaults.Options)!;

    public AgentPaths Paths { get; }

    /// <summary>The whole configuration; the backup section is kept apart in <see cref="Backup"/>.</summary>
    public AgentConfig Config { get; }

    /// <summary>Whether a configuration file was there at load or has been saved since.</summary>
    public bool HasConfig { get; private set; }

    /// <summary>The saved backup section. Edit a <see cref="CopyBackup"/> and save it.</summary>
    public BackupOptions Backup { get; private set; }

    public SecretVault Vault { get; }

    /// <summary>The free plan's limits, once the licence is known.</summary>
    public FreePlanAdvisor? FreePlan { get; set; }

    /// <summary>Where plans are bought.</summary>
    public Uri OrderUrl => CloudEndpoint.WebLink(Config.Cloud, "order", Ui.Culture.TwoLetterISOLanguageName)!;

    /// <summary>Where the support questions are.</summary>
    public Uri SupportUrl => CloudEndpoint.WebLink(Config.Cloud, "support", Ui.Culture.TwoLetterISOLanguageName)!;

    /// <summary>A deep copy of the saved backup section, to edit without touching it.</summary>
    public BackupOptions CopyBackup()
        => JsonSerializer.SerializeToNode(Backup, JsonDefaults.Options).Deserialize<BackupOptions>(JsonDefaults.Options)!;

    /// <summary>Writes <paramref name="options"/> as the backup section and saves the whole configuration.</summary>
    public void SaveBackup(BackupOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        Config.Modules[BackupModule.ModuleId] =
            (System.Text.Json.Nodes.JsonObject)JsonSerializer.SerializeToNode(options, JsonDefaults.Options)!;
        Save();
        Backup = ReadBackup(Config);
    }

    /// <summary>Saves the configuration as it stands.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Paths.Root);
        new ConfigStore(Paths.ConfigFile).Save(Config);
        HasConfig = true;
    }

    /// <summary>Whether the vault holds a secret under <paramref name="name"/>.</summary>
    public bool HasSecret(string? name)
        => !string.IsNullOrWhiteSpace(name) && Vault.TryGet(name, out _);

    /// <summary>Stores <paramref name="value"/> under <paramref name="name"/>; an empty value leaves the stored one.</summary>
    public void SetSecretIfGiven(string name, string? value)
    {
        if (!string.IsNullOrEmpty(value))
            Vault.Set(name, value);
    }

    /// <summary>
    /// Resolves secret names for the libraries: a non-empty value typed on screen
    /// (<paramref name="overlay"/>) first, else the vault.
    /// </summary>
    public Func<string, Secret> Resolver(IReadOnlyDictionary<string, string>? overlay = null)
        => name => overlay is not null && overlay.TryGetValue(name, out var typed) && !string.IsNullOrEmpty(typed)
            ? new Secret(typed)
            : Vault.Get(name);

    private static BackupOptions ReadBackup(AgentConfig config)
        => config.Modules.TryGetValue(BackupModule.ModuleId, out var section)
            ? new BackupModule().MigrateConfig(section).Deserialize<BackupOptions>(JsonDefaults.Options) ?? NewBackupOptions()
            : NewBackupOptions();
}
