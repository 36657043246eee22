using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelleTor.Core.Config;

/// <summary>Well-known locations of agent state under <c>%ProgramData%\VelleTor</c>.
/// The agent is a machine-wide service, so the files live there rather than in a per-user
/// roaming folder; <see cref="Root"/> is overridable so everything stays testable.</summary>
public sealed class AgentPaths
{
    /// <param name="root">Optional root override; defaults to the program-data folder.</param>
    public AgentPaths(string? root = null)
    {
        // CommonApplicationData is machine-wide, so every account, including the service account,
        // resolves the same root.
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelleTor");
    }

    /// <summary>Root folder holding all agent state.</summary>
    public string Root { get; }

    /// <summary>JSON configuration file.</summary>
    public string ConfigFile => Path.Combine(Root, "config.json");

    /// <summary>Encrypted secret vault.</summary>
    public string SecretsFile => Path.Combine(Root, "secrets.dat");

    /// <summary>Local SQLite results history.</summary>
    public string ResultsDatabase => Path.Combine(Root, "results.db");

    /// <summary>Cloud connection state.</summary>
    public string CloudStateFile => Path.Combine(Root, "cloud.json");

    /// <summary>Local SQLite cloud queue database.</summary>
    public string CloudDatabase => Path.Combine(Root, "cloud.db");

    /// <summary>Directory holding the rolling daily log segments.</summary>
    public string LogDirectory => Path.Combine(Root, "logs");

    /// <summary>Directory holding staged backups.</summary>
    public string StagingDirectory => Path.Combine(Root, "staging");

    /// <summary>Directory holding trigger files.</summary>
    public string TriggerDirectory => Path.Combine(Root, "triggers");

    /// <summary>Per-table row counts kept from previous inventory runs.</summary>
    public string RowCountsDirectory => Path.Combine(Root, "rowcounts");

    /// <summary>Progress of interrupted runs, one file per run, so a restart can continue
    /// where it stopped.</summary>
    public string ProgressDirectory => Path.Combine(Root, "progress");
}

/// <summary>Loads and saves <see cref="AgentConfig"/> from the store's JSON file.</summary>
public sealed class ConfigStore
{
    /// <summary>Configuration revision migrations: the migration whose key is one below a
    /// revision upgrades a document of that revision to the next. Empty while the current
    /// revision is the first one.</summary>
    private static readonly Dictionary<int, Func<JsonObject, JsonObject>> Migrations = new();

    private readonly string _path;

    /// <param name="path">Absolute path of the configuration file.</param>
    public ConfigStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>Path of the underlying configuration file.</summary>
    public string FilePath => _path;

    /// <summary>Whether the configuration file exists.</summary>
    public bool Exists => File.Exists(_path);

    /// <summary>Loads the configuration from disk.</summary>
    public AgentConfig Load()
    {
        // A missing file is reported as its own error, separate from malformed content.
        if (!File.Exists(_path))
        {
            throw new SdlException(new Localization.LocalizedMessage("CORE-1001", _path), $"Configuration file not found: {_path}");
        }

        JsonObject document;
        try
        {
            using var stream = File.OpenRead(_path);
            // Valid JSON whose root is not an object, such as an array or a bare value, is
            // reported the same way as a parse error.
            document = JsonNode.Parse(stream, documentOptions: JsonDefaults.Document) as JsonObject
                       ?? throw new JsonException("The root element must be an object.");
        }
        catch (JsonException error)
        {
            // System.Text.Json line numbers are zero-based.
            var line = (error.LineNumber.GetValueOrDefault() + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            throw new SdlException(new Localization.LocalizedMessage("CORE-1002", _path, line), $"Configuration file {_path} is not valid JSON (line {line}): {error.Message}", error);
        }

        // A document without schemaVersion is treated as revision 1.
        var version = 1;
        if (document["schemaVersion"] is { } versionNode)
        {
            // Zero, negative, non-integer and non-numeric versions are all rejected rather than
            // guessed.
            if (versionNode is not JsonValue v || !v.TryGetValue(out version) || version < 1)
            {
                throw new SdlException(new Localization.LocalizedMessage("CORE-1002", _path, "1"), $"Configuration file {_path} has an invalid schemaVersion: {versionNode.ToJsonString()}");
            }
        }

        // A document from a NEWER program must be refused, never read leniently: System.Text.Json
        // ignores unknown properties, so saving that instance would write a
        // well-formed but abridged document back over a newer one's settings.
        if (version > AgentConfig.CurrentSchemaVersion)
        {
            throw new SdlException(new Localization.LocalizedMessage("CORE-1003", version.ToString(System.Globalization.CultureInfo.InvariantCulture), AgentConfig.CurrentSchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)), $"Configuration schema {version} is newer than supported {AgentConfig.CurrentSchemaVersion}.");
        }

        // Each step takes the document up one revision, e.g. from 1 with a current revision of 3
        // it applies Migrations[1] and then Migrations[2]. A missing entry throws
        // KeyNotFoundException.
        for (var v = version; v < AgentConfig.CurrentSchemaVersion; v++)
        {
            document = Migrations[v](document);
            // The version is stamped after each step, so every migration receives a document
            // already marked with its input revision.
            document["schemaVersion"] = v + 1;
        }

        try
        {
            // The root is known to be an object at this point; the fallback only guards the
            // nullable return.
            return document.Deserialize<AgentConfig>(JsonDefaults.Options) ?? new AgentConfig();
        }
        catch (JsonException error)
        {
            // A mistyped value (string where a number belongs) — valid JSON, wrong shape.
            throw new SdlException(new Localization.LocalizedMessage("CORE-1002", _path, "1"), $"Configuration file {_path} does not match the expected structure: {error.Message}", error);
        }
    }

    /// <summary>Writes the configuration to disk atomically, as formatted JSON.</summary>
    public void Save(AgentConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // This mutates the caller's instance. The file is always written at the current revision,
        // because Load refuses newer ones and upgrades older ones.
        config.SchemaVersion = AgentConfig.CurrentSchemaVersion;

        AtomicFile.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(config, JsonDefaults.Options));
    }
}

/// <summary>Shared JSON serialization options.</summary>
public static class JsonDefaults
{
    /// <summary>Document reader options: comments are skipped and trailing commas are allowed.</summary>
    public static readonly JsonDocumentOptions Document = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>Configuration options: indented, comment and trailing-comma tolerant on input,
    /// with the relaxed encoder so paths and URLs keep their characters.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // Enums are written by their camel-case names rather than their numbers.
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase) },
    };
}
