using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelleTor.Core.Config;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>BackupManifest.cs | Manifest of the VelleTor files on a target ; schemaVersion, entries sorted by createdUtc then fileName. Model of the traceability data per file.</summary>
public sealed class BackupManifest
{
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public List<ManifestEntry> Entries { get; set; } = new();

    public const int CurrentSchemaVersion = 1;

    /// <summary>Adds or replaces the entry carrying the same FileName.</summary>
    public void Upsert(ManifestEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entries.RemoveAll(e => string.Equals(e.FileName, entry.FileName, StringComparison.Ordinal));
        Entries.Add(entry);
    }

    /// <summary>Removes the entries carrying these names (clean, prune) ; returns the number removed.</summary>
    public int Remove(IEnumerable<string> fileNames)
    {
        var names = fileNames.ToHashSet(StringComparer.Ordinal);
        return Entries.RemoveAll(e => names.Contains(e.FileName));
    }

    /// <summary>Canonical writing : Entries sorted by createdUtc then fileName before serialization — sorts Entries in place, order meaningful only after serialization.</summary>
    public string ToJson()
    {
        Entries.Sort((a, b) =>
        {
            var byDate = a.CreatedUtc.CompareTo(b.CreatedUtc);
            return byDate != 0 ? byDate : string.CompareOrdinal(a.FileName, b.FileName);
        });

        return JsonSerializer.Serialize(this, JsonDefaults.Options);
    }

    /// <summary>Parses Json : INVALID_MANIFEST if it is damaged, UNSUPPORTED_MANIFEST if schemaVersion is superior to CurrentSchemaVersion (we do not read a manifest written by a more recent program). Deduplicates fileName case-sensitively (last occurrence wins) — the on-disk manifest may be hand-edited or corrupted, we never write duplicates.</summary>
    public static BackupManifest Parse(string json, string targetId)
    {
        BackupManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<BackupManifest>(json, JsonDefaults.Options);
        }
        catch (JsonException ex)
        {
            throw Corrupt(targetId, $"invalid JSON at line {ex.LineNumber}: {ex.Message}");
        }
        catch (NotSupportedException ex)
        {
            throw Corrupt(targetId, ex.Message);
        }

        if (manifest is null || manifest.Entries is null || manifest.SchemaVersion < 1)
            throw Corrupt(targetId, "missing schemaVersion or entries");

        if (manifest.SchemaVersion > CurrentSchemaVersion)
            throw new TargetException(
                new LocalizedMessage("TGT-2008", targetId,
                    manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture)),
                $"Target '{targetId}': manifest schema {manifest.SchemaVersion} is newer than supported {CurrentSchemaVersion}.");

        if (manifest.Entries.Any(e => e is null || string.IsNullOrWhiteSpace(e.FileName)))
            throw Corrupt(targetId, "an entry has no fileName");

        manifest.Entries = manifest.Entries
            .GroupBy(e => e.FileName, StringComparer.Ordinal)
            .Select(g => g.Last())
            .ToList();

        return manifest;
    }

    private static TargetException Corrupt(string targetId, string reason) =>
        new(new LocalizedMessage("TGT-2007", targetId, "velletor-manifest.json"),
            $"Target '{targetId}': velletor-manifest.json is damaged ({reason}); nothing will be deleted.");
}
