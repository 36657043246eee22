using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using VelleTor.Core.Notifications;

namespace VelleTor.Core.Config;

/// <summary>Root of the JSON that defines an agent instance: global settings plus one
/// section per module, keyed by module id.</summary>
public sealed class AgentConfig
{
    /// <summary>Revision of this document this agent writes and expects to read.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Revision of the document format. Older revisions are upgraded on load.</summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>Language for operator-facing messages.</summary>
    public string Language { get; set; } = "en";

    /// <summary>License options. Omitted from the file when not set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LicenseOptions? License { get; set; }

    /// <summary>Outgoing mail settings.</summary>
    public NotificationOptions Notifications { get; set; } = new();

    /// <summary>Cloud connection settings, written when the agent is paired.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CloudOptions? Cloud { get; set; }

    /// <summary>Module sections, each an arbitrary JSON object. A module reads its section at
    /// activation time; the core only looks for the <c>enabled</c> flag.</summary>
    public Dictionary<string, JsonObject> Modules { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Whether a module section turns that module on. Absent or non-boolean means off.</summary>
    public bool IsModuleEnabled(string moduleId)
        => Modules.TryGetValue(moduleId, out var section)
            && section["enabled"] is JsonValue value
            && value.TryGetValue<bool>(out var enabled)
            && enabled;
}

/// <summary>Connection settings for the website and its cloud agent API.</summary>
public sealed class CloudOptions
{
    /// <summary>Origin of the website, used for portal links.</summary>
    public string WebBaseUrl { get; set; } = DefaultWebBaseUrl;

    /// <summary>Base URL of the cloud agent API; empty unless set at pairing or by the build.</summary>
    public string? ApiBaseUrl { get; set; }

    /// <summary>Plan-order URL. Omitted from the file when not set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrderUrl { get; set; }

    /// <summary>Support URL. Omitted from the file when not set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SupportUrl { get; set; }

    /// <summary>Whether results are shipped to the cloud dashboard. Off by default.</summary>
    public bool SendData { get; set; }

    /// <summary>Fills in the build's API base URL for an unpaired agent whose configuration
    /// names none, and moves a missing or legacy web address to the default. Returns whether
    /// the configuration was changed.</summary>
    public static bool ApplyBuildDefaults(AgentConfig config, bool paired)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Nothing changes for a paired agent, for a build without an embedded API URL, or when a
        // URL is already configured. The web address is then left as it is too.
        if (paired || BuildApiBaseUrl is null || !string.IsNullOrWhiteSpace(config.Cloud?.ApiBaseUrl)) return false;
        config.Cloud ??= new();
        config.Cloud.ApiBaseUrl = BuildApiBaseUrl;
        // Here the legacy address equals the default fallback. Replacing it only changes something
        // when the build supplies SdlWebBaseUrl.
        const string LegacyWebBaseUrl = "https://product-portal.example";
        if (string.IsNullOrWhiteSpace(config.Cloud.WebBaseUrl) ||
            string.Equals(config.Cloud.WebBaseUrl.Trim().TrimEnd('/'), LegacyWebBaseUrl, StringComparison.OrdinalIgnoreCase))
            config.Cloud.WebBaseUrl = DefaultWebBaseUrl;
        // This returns true whenever the API URL was filled in, whether or not the web address
        // changed.
        return true;
    }

    private static string? BuildValue(string key)
    {
        var value = typeof(CloudOptions).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
              .Cast<System.Reflection.AssemblyMetadataAttribute>()
              .FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.Ordinal))?.Value;
        // A value that fails CloudEndpoint.TryParse is treated as absent, so a malformed build
        // value falls back like a missing one.
        return !Cloud.CloudEndpoint.TryParse(value, out _) ? null : value.Trim();
    }

    /// <summary>
    /// Read once from the assembly metadata when the type is first used, then reused for the rest
    /// of the process.
    /// </summary>
    public static string? BuildApiBaseUrl { get; } = BuildValue("SdlCloudApiBaseUrl");
    public static string DefaultWebBaseUrl { get; } = BuildValue("SdlWebBaseUrl") ?? "https://product-portal.example";
}

/// <summary>License options.</summary>
public sealed class LicenseOptions
{
    /// <summary>Public keys accepted for development licenses.</summary>
    public List<string> DevPublicKeys { get; set; } = new();
}
