using System.Text.Json;
using System.Text.Json.Nodes;
using VelleTor.Core.Config;

namespace VelleTor.Core.Cloud;

/// <summary>
/// What this agent knows about its cloud relationship, between runs. Deliberately small and
/// deliberately outside the configuration file: the only secret lives in the vault, and these are plain identities
/// plus the last result, which do no harm even if read.
/// </summary>
public sealed class CloudState
{
    /// <summary>The heartbeat interval the cloud suggests and the agent applies until told otherwise.</summary>
    public const int DefaultHeartbeatSeconds = 300;

    /// <summary>The shortest interval accepted, so a rogue endpoint cannot turn the agent into a flood source.</summary>
    public const int MinHeartbeatSeconds = 30;

    /// <summary>The longest interval accepted.</summary>
    public const int MaxHeartbeatSeconds = 3600;

    /// <summary>The identifier the cloud assigned on pairing; empty means not paired.</summary>
    public string? ServerId { get; set; }

    /// <summary>The organisation this agent is paired with.</summary>
    public string? OrganizationId { get; set; }

    /// <summary>The organisation's name, as last seen; advisory only.</summary>
    public string? OrgName { get; set; }

    /// <summary>The name under which the panel lists this server.</summary>
    public string? ServerName { get; set; }

    /// <summary>When pairing last completed; <c>null</c> while unpaired.</summary>
    public DateTimeOffset? PairedAtUtc { get; set; }

    /// <summary>The interval the cloud currently asks the agent to heartbeat at.</summary>
    public int HeartbeatSeconds { get; set; } = DefaultHeartbeatSeconds;

    /// <summary>The last time the cloud acknowledged this agent; <c>null</c> until the first success.</summary>
    public DateTimeOffset? LastSuccessUtc { get; set; }

    /// <summary>The most recent problem, as a cloud error code, for the status page; <c>null</c> after a success.</summary>
    public string? LastErrorCode { get; set; }

    /// <summary>When the most recent problem happened, for the status page.</summary>
    public DateTimeOffset? LastErrorUtc { get; set; }

    /// <summary>
    /// True when the stored key is no longer valid and the agent has fallen back to its local licence.
    /// </summary>
    public bool NeedsPairing { get; set; }

    /// <summary>The licence currently applied from the cloud.</summary>
    public string? LicenseId { get; set; }

    /// <summary>The plan label of the applied cloud licence; advisory only.</summary>
    public string? PlanCode { get; set; }

    /// <summary>True when this server holds a pairing identifier.</summary>
    public bool IsPaired => !string.IsNullOrEmpty(ServerId);

    /// <summary>Clamps a heartbeat interval to what the agent is willing to use.</summary>
    public static int ClampHeartbeat(int seconds) => Math.Clamp(seconds, MinHeartbeatSeconds, MaxHeartbeatSeconds);
}

/// <summary>
/// Reads and writes the cloud state file. Reads come from a cached copy that is refreshed only when the file on disk
/// has changed, so the service can ask whenever it needs the state without hammering the disk. A missing
/// or broken file reads as an unpaired, empty state: it never raises.
/// </summary>
public sealed class CloudStateStore
{
    private readonly object _gate = new();
    /// <summary>
    /// The cache key is existence, last write time and length; a rewrite that keeps all three
    /// unchanged is not noticed.
    /// </summary>
    private (bool Exists, long Ticks, long Length)? _stamp;
    private CloudState _cached = new();

    /// <summary>
    /// Creates the store over a file path. The file is not read until first use, so an idle daemon performs no I/O.
    /// </summary>
    /// <param name="path">The file to read and write; it sits beside the configuration file.</param>
    public CloudStateStore(string path) { FilePath = path; }

    /// <summary>The file this store reads and writes.</summary>
    public string FilePath { get; }

    /// <summary>The state right now, refreshed from disk when the file changed since the last read.</summary>
    public CloudState Current { get { lock (_gate) { return Reload(); } } }

    /// <summary>The pairing identifier of the current state.</summary>
    public string? ServerId => Current.ServerId;

    /// <summary>
    /// Applies a change to a copy of the current state and writes the file atomically, so every change is recorded
    /// as one consistent answer, not a sequence of partial updates.
    /// </summary>
    public CloudState Update(Action<CloudState> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (_gate)
        {
            // Reloading inside the lock first picks up writes made by another process, so the
            // change applies to the newest state on disk.
            CloudState next = Clone(Reload());
            change(next);
            // The file is written before the cache is replaced; if the write throws, the cache
            // still holds the old state.
            AtomicFile.WriteAllBytes(FilePath, JsonSerializer.SerializeToUtf8Bytes(next, JsonDefaults.Options));
            _cached = next;
            // Stamped after writing so the next read does not parse back the file this call just
            // wrote.
            _stamp = Stamp();
            return next;
        }
    }

    /// <summary>Forgets the pairing locally by deleting the state file. The key is removed separately, from the vault.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }

            _cached = new CloudState();
            // A stamp of a now-missing file keeps Reload from treating the deletion as a change.
            _stamp = Stamp();
        }
    }

    private CloudState Reload()
    {
        var stamp = Stamp();
        if (_stamp is { } cached && cached.Exists == stamp.Exists && cached.Ticks == stamp.Ticks && cached.Length == stamp.Length)
        {
            return _cached;
        }

        _stamp = stamp;
        // The cache is reset before reading, so a missing or unreadable file never leaves the
        // previous pairing in memory.
        _cached = new CloudState();
        if (!stamp.Exists)
        {
            return _cached;
        }

        try
        {
            // A file holding JSON null deserialises to null and is treated like a missing file.
            _cached = JsonSerializer.Deserialize<CloudState>(File.ReadAllBytes(FilePath), JsonDefaults.Options) ?? new CloudState();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A broken state file is treated as unpaired rather than as a reason to fail: the next pairing rewrites it.
            _cached = new CloudState();
        }

        return _cached;
    }

    private (bool Exists, long Ticks, long Length) Stamp()
    {
        FileInfo info = new(FilePath);
        // A missing file stamps as zeros, so two missing states compare equal and no reload
        // happens.
        return info.Exists ? (true, info.LastWriteTimeUtc.Ticks, info.Length) : (false, 0, 0);
    }

    /// <summary>
    /// Every property must be listed here; one left out is silently dropped by the next Update.
    /// </summary>
    private static CloudState Clone(CloudState source) => new()
    {
        ServerId = source.ServerId,
        OrganizationId = source.OrganizationId,
        OrgName = source.OrgName,
        ServerName = source.ServerName,
        PairedAtUtc = source.PairedAtUtc,
        HeartbeatSeconds = source.HeartbeatSeconds,
        LastSuccessUtc = source.LastSuccessUtc,
        LastErrorCode = source.LastErrorCode,
        LastErrorUtc = source.LastErrorUtc,
        NeedsPairing = source.NeedsPairing,
        LicenseId = source.LicenseId,
        PlanCode = source.PlanCode,
    };
}
