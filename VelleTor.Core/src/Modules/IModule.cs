using System.Text.Json;
using System.Text.Json.Nodes;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;

namespace VelleTor.Core.Modules;

/// <summary>An optional, separately shipped capability for the agent. The host owns scheduling,
/// locking, reporting and notification; a module owns what it does.</summary>
public interface IModule
{
    /// <summary>Stable module name. It is also the name of the module's configuration section, so
    /// neither may change once configurations exist.</summary>
    string Id { get; }

    /// <summary>The module implementation's own version.</summary>
    Version Version { get; }

    /// <summary>The version of the module's configuration schema.</summary>
    int ConfigSchemaVersion { get; }

    /// <summary>Message sources the module reports with, keyed by namespace.</summary>
    IReadOnlyDictionary<string, System.Resources.ResourceManager> MessageSources { get; }

    /// <summary>A valid, disabled configuration section.</summary>
    JsonObject CreateDefaultConfig();

    /// <summary>Validates a raw section. A section with no problems yields an empty list.</summary>
    IReadOnlyList<LocalizedMessage> ValidateConfig(JsonObject section);

    /// <summary>The jobs this module contributes, given a valid section.</summary>
    IReadOnlyList<JobDefinition> GetJobs(JsonObject section);

    /// <summary>Upgrades a section written against an older schema towards the module's current one.</summary>
    JsonObject MigrateConfig(JsonObject section) => section;

    /// <summary>Optional cloud run mapping for this module.</summary>
    ICloudRunMapper? CloudRunMapper => null;

    /// <summary>Optional cloud command resolution for this module.</summary>
    ICloudCommandResolver? CloudCommandResolver => null;

    /// <summary>Optional cloud upload source for this module.</summary>
    ICloudUploadSource? CloudUploadSource => null;
}

/// <summary>Convenience base that binds a strongly typed options class from its configuration section.</summary>
public abstract class ModuleBase<TOptions> : IModule where TOptions : ModuleOptions, new()
{
    public abstract string Id { get; }

    /// <summary>
    /// Falls back to 0.0 when the assembly carries no version.
    /// </summary>
    public virtual Version Version => GetType().Assembly.GetName().Version ?? new Version(0, 0);

    public abstract int ConfigSchemaVersion { get; }

    public abstract IReadOnlyDictionary<string, System.Resources.ResourceManager> MessageSources { get; }

    public virtual ICloudRunMapper? CloudRunMapper => null;
    public virtual ICloudCommandResolver? CloudCommandResolver => null;
    public virtual ICloudUploadSource? CloudUploadSource => null;

    public JsonObject CreateDefaultConfig()
    {
        var options = CreateDefaultOptions();
        // The default is stamped with the current schema so that migration leaves it as it is.
        options.SchemaVersion = ConfigSchemaVersion;
        return (JsonObject)JsonSerializer.SerializeToNode(options, JsonDefaults.Options)!;
    }

    public JsonObject MigrateConfig(JsonObject section)
    {
        ArgumentNullException.ThrowIfNull(section);

        // A missing, non-integer or below-1 schemaVersion is read as version 1.
        var version = 1;
        if (section["schemaVersion"] is JsonValue value && value.TryGetValue<int>(out var parsed) && parsed >= 1)
        {
            version = parsed;
        }

        // Sections at or above the current schema come back as the same instance. A newer one is
        // rejected later by ValidateConfig.
        if (version >= ConfigSchemaVersion)
        {
            return section;
        }

        // Migration works on a copy, so the caller's section is never modified.
        var migrated = (JsonObject)section.DeepClone();
        while (version < ConfigSchemaVersion)
        {
            // Each step moves one version up. For example, going from 1 to 3 calls
            // Migrate(section, 1) and then Migrate(section, 2).
            migrated = Migrate(migrated, version);
            version++;
        }

        // Stamped after the loop because a Migrate override may leave the old number in place.
        migrated["schemaVersion"] = ConfigSchemaVersion;
        return migrated;
    }

    public IReadOnlyList<LocalizedMessage> ValidateConfig(JsonObject section)
    {
        if (!TryBind(section, out var options, out var error))
        {
            return [error!];
        }

        // Binding migrates first, so this holds only when the section claimed a schema newer than
        // this build's.
        if (options!.SchemaVersion > ConfigSchemaVersion)
        {
            // The configuration claims more than this build understands, so the interpretation of any field
            // is in doubt; refuse it.
            return [new LocalizedMessage("CORE-1003",
                options.SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ConfigSchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture))];
        }

        return Validate(options);
    }

    public IReadOnlyList<JobDefinition> GetJobs(JsonObject section)
    {
        if (!TryBind(section, out var options, out var error))
        {
            // Unlike ValidateConfig, an unbindable section throws here, because jobs are only
            // requested for a section that is expected to be valid.
            throw new SdlException(error!, $"Module '{Id}' configuration could not be bound.", null);
        }

        return GetJobs(options!);
    }

    protected abstract IReadOnlyList<LocalizedMessage> Validate(TOptions options);

    protected abstract IReadOnlyList<JobDefinition> GetJobs(TOptions options);

    protected virtual TOptions CreateDefaultOptions() => new() { Enabled = false };

    /// <summary>Upgrades a section written against <paramref name="fromVersion"/> by one step.</summary>
    protected virtual JsonObject Migrate(JsonObject section, int fromVersion) => section;

    private bool TryBind(JsonObject section, out TOptions? options, out LocalizedMessage? error)
    {
        ArgumentNullException.ThrowIfNull(section);
        try
        {
            // Sections are always migrated before binding, so Validate and GetJobs only ever see
            // current-schema options.
            options = JsonSerializer.Deserialize<TOptions>(MigrateConfig(section), JsonDefaults.Options)
                ?? new TOptions();
            error = null;
            return true;
        }
        catch (JsonException ex)
        {
            options = null;
            // When the failing location is unknown, the root path "$" is reported.
            error = new LocalizedMessage("CORE-1009", Id, ex.Path ?? "$");
            return false;
        }
    }
}

/// <summary>Base for module options: every module can be switched off without being uninstalled.</summary>
public class ModuleOptions
{
    /// <summary>
    /// Defaults to false, so a section without this field leaves the module switched off.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The default of 1 matches the version MigrateConfig assumes when the field is missing.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
}
