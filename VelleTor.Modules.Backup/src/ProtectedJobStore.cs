using System.Text.Json;
using VelleTor.Core;
using VelleTor.Core.Config;

namespace VelleTor.Modules.Backup;

/// <summary>The durable membership document that makes pre-command v5 upgrades safe: after a
/// one-time backup store is full-only, recovery evidence proves which existing jobs were already
/// enabled, while jobs present in the old daemon config but absent from this set remain manual.</summary>
public sealed class ProtectedJobStore
{
    public const string FileName = "protected-jobs.json";

    private readonly string _path;
    private readonly Func<bool> _isUpgrade;
    private readonly object _gate = new();
    private HashSet<string>? _ids;
    private bool _corrupt;

    /// <param name="isUpgrade">True when this backup installation predates command configs and
    /// should therefore seed protection on first run.</param>
    public ProtectedJobStore(string path, Func<bool>? isUpgrade = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        // Without a predicate the store treats itself as an upgrade, so a first Sync seeds every
        // current id.
        _isUpgrade = isUpgrade ?? (() => true);
    }

    /// <summary>The installed protection document in an initialized root.</summary>
    public static ProtectedJobStore ForRoot(string root) =>
        new(Path.Combine(root, FileName), () => IsUpgrade(root));

    /// <summary>The single shared marker for a pre-command-write backup installation.</summary>
    public static bool IsUpgrade(string root) =>
        File.Exists(Path.Combine(root, BackupStateStore.FileName));

    /// <summary>Current protected job ids.</summary>
    public IReadOnlySet<string> Ids
    {
        get
        {
            // A copy is returned so callers can't mutate the cache; an absent or unreadable
            // document reads as empty.
            lock (_gate) return new HashSet<string>(Load() ?? [], StringComparer.Ordinal);
        }
    }

    /// <summary>Reconciles the durable membership document with the current backup job set:
    /// first contact seeds every current id (upgrades) or none (fresh installs); afterwards the
    /// document only shrinks to ids still present in the job set (remove/disable drops them).</summary>
    public void Sync(IEnumerable<string> currentBackupJobIds)
    {
        ArgumentNullException.ThrowIfNull(currentBackupJobIds);
        var current = currentBackupJobIds
            .Where(id => !string.IsNullOrEmpty(id)).ToHashSet(StringComparer.Ordinal);
        lock (_gate)
        {
            var existing = Load();
            if (existing is null)
            {
                // Corrupt document: rebuild a seed from the current job set.
                if (_corrupt) { Write(current); return; }
                // When Load returned null without marking corruption, the file either doesn't
                // exist, so this is first contact, or it couldn't be read, so nothing is written
                // this cycle.
                if (!File.Exists(_path))
                    Write(_isUpgrade() ? current : []);
                return;
            }

            // The set only ever shrinks after seeding; ids added to the job set later are never
            // protected.
            var preserved = existing.Where(current.Contains).ToHashSet(StringComparer.Ordinal);
            if (preserved.Count != existing.Count) Write(preserved);
        }
    }

    private HashSet<string>? Load()
    {
        // After the first successful load the cache is authoritative; edits made to the file
        // outside this instance are not seen.
        if (_ids is not null) return _ids;
        if (!File.Exists(_path)) return null;
        try
        {
            var stored = JsonSerializer.Deserialize<StoredIds>(File.ReadAllBytes(_path), JsonDefaults.Options);
            _ids = (stored?.Jobs ?? []).ToHashSet(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // Marking _corrupt lets the next sync seed the current job set into a fresh
            // document instead of re-reading this file forever.
            _corrupt = true;
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable right now: leave the document untouched this cycle rather than
            // clobbering whatever it says.
            return null;
        }
        return _ids;
    }

    private void Write(HashSet<string> ids)
    {
        // Ids are sorted ordinally so the written document is stable across runs.
        AtomicFile.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(
            new StoredIds { Jobs = ids.Order(StringComparer.Ordinal).ToList() }, JsonDefaults.Options));
        _ids = ids;
        // A successful write clears the corrupt flag, so the next Load uses the cache instead of
        // reseeding.
        _corrupt = false;
    }

    private sealed class StoredIds { public List<string> Jobs { get; set; } = []; }
}
