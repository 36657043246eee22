using System.Text.Json;
using VelleTor.Backup.Sql;
using VelleTor.Core;
using VelleTor.Core.Config;

namespace VelleTor.Modules.Backup;

/// <summary>Durable knowledge about what has already been backed up — chiefly
/// <c>LastFullUtc</c>, which the backup job consults to silently promote a missed due
/// log backup to a full backup (the differential job has no equivalent safety net: a
/// fresh differential base requires a normal full). Serialized access (one scheduler
/// tick at a time per job store directory); atomic writes.</summary>
internal sealed class BackupStateStore(string path) : IDisposable
{
    /// <summary>
    /// The file name is shared with ProtectedJobStore.IsUpgrade, where the mere existence of this
    /// file marks an upgraded installation, so renaming it changes upgrade detection.
    /// </summary>
    public const string FileName = "backup-state.json";
    /// <summary>
    /// Only normal fulls count toward this cap; with 21 remembered fulls the oldest one is dropped,
    /// leaving 20.
    /// </summary>
    internal const int RememberedFulls = 20;

    /// <summary>Serial access: one scheduler tick per job store directory, but the CLI state commands
    /// may read concurrently while a backup writes — every read-modify-write holds this gate.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The state file path (for diagnostics and tests).</summary>
    public string FilePath { get; } = path;

    /// <summary>Disposes the internal synchronization gate.</summary>
    public void Dispose() => _gate.Dispose();

    /// <summary>Loads the state under the lock and projects it without writing.</summary>
    public async Task<T> ReadAsync<T>(Func<BackupState, T> read, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return read(Load()); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Loads, mutates and writes back under the gate, so a concurrent reader never sees a
    /// half-applied update. If the callback throws, nothing is written.
    /// </summary>
    public async Task<T> UpdateAsync<T>(Func<BackupState, T> update, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = Load();
            var result = update(state);
            // The whole state is rewritten even when the callback changed nothing, so a corrupt
            // file that was loaded as empty gets replaced by this write.
            AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(state, JsonDefaults.Options));
            return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// This overload adapts an action to the generic form; the discarded true is only there to
    /// supply a result type.
    /// </summary>
    public Task UpdateAsync(Action<BackupState> update, CancellationToken cancellationToken)
        => UpdateAsync(s => { update(s); return true; }, cancellationToken);

    /// <summary>Records a completed CLI backup. <paramref name="copyOnly"/> full backups
    /// still advance recovery evidence, but they do not join the differential base.</summary>
    public Task RecordSuccessAsync(
        string database,
        BackupKind kind,
        DateTimeOffset createdUtc,
        Guid backupSetUuid,
        string fileName,
        CancellationToken cancellationToken,
        bool copyOnly = false)
        => UpdateAsync(state =>
        {
            var record = state.For(database);
            switch (kind)
            {
                // This arm must stay before the plain Full case, because a copy-only full must not
                // touch LastFullUtc or Fulls and so must not become a differential base.
                case BackupKind.Full when copyOnly:
                    record.LastCopyOnlyFullUtc = createdUtc;
                    break;
                case BackupKind.Full:
                    record.LastFullUtc = createdUtc;
                    record.Fulls.Add(new FullBackupRef(backupSetUuid, fileName));
                    // RemoveRange drops from the front, so Fulls stays ordered oldest to newest as
                    // the appends arrive.
                    if (record.Fulls.Count > RememberedFulls)
                        record.Fulls.RemoveRange(0, record.Fulls.Count - RememberedFulls);
                    break;
                case BackupKind.Differential:
                    record.LastDiffUtc = createdUtc;
                    break;
                // Every kind other than Full and Differential is recorded as a log backup.
                default:
                    record.LastLogUtc = createdUtc;
                    break;
            }
        }, cancellationToken);

    private BackupState Load()
    {
        try
        {
            // A missing file is the normal first-run case and yields empty state, not an error.
            if (!File.Exists(path)) return new BackupState();
            var state = JsonSerializer.Deserialize<BackupState>(File.ReadAllBytes(path), JsonDefaults.Options)
                        ?? new BackupState();
            // The deserializer builds the dictionary with the default case-sensitive comparer, so
            // it is rebuilt here to keep lookups case-insensitive. If two stored keys differ only
            // in case, this constructor throws ArgumentException, and that is not caught below.
            state.Databases = new Dictionary<string, DatabaseState>(state.Databases,
                StringComparer.OrdinalIgnoreCase);
            return state;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Corrupt or unreadable state must not wedge the job — it self-heals on the next
            // full: with no remembered full, the job promotes to a full backup.
            return new BackupState();
        }
    }
}

/// <summary>Remembered full-backup identity used when restoring later differentials.</summary>
/// <param name="BackupSetUuid">SQL Server <c>backupset.backup_set_uuid</c>.</param>
/// <param name="FileName">File produced by the successful versioned job.</param>
public sealed record FullBackupRef(Guid BackupSetUuid, string FileName);

/// <summary>The backup module's durable knowledge about what has been backed up — the
/// sibling of <c>alert-state.json</c>, written atomically by <see cref="BackupStateStore"/>.</summary>
public sealed class BackupState
{
    /// <summary>
    /// This is written out with every save; the shown code never reads it back.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>Keyed by database name (case-insensitive, like the rest of the config).</summary>
    public Dictionary<string, DatabaseState> Databases { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Returns (creating if absent) the state record for <paramref name="database"/>.</summary>
    public DatabaseState For(string database)
    {
        // For creates and inserts the record, so any caller inside UpdateAsync persists an empty
        // record; pure queries should use Find instead.
        if (!Databases.TryGetValue(database, out var state))
            Databases[database] = state = new DatabaseState();
        return state;
    }

    /// <summary>Read-only lookup: never creates a record (so pure queries don't mutate or persist).</summary>
    public DatabaseState? Find(string database)
        => Databases.GetValueOrDefault(database);
}

/// <summary>Per-database backup timestamps. LastFullUtc is the crucial one: a log backup
/// with no remembered full (fresh config, corrupted file) promotes to full instead of
/// failing.</summary>
public sealed class DatabaseState
{
    /// <summary>Recent normal full backups, capped at twenty, for differential restore.</summary>
    public List<FullBackupRef> Fulls { get; set; } = [];

    /// <summary>Resolves the file of the remembered normal full with the given backup set
    /// UUID.</summary>
    public string? FullFileName(Guid? backupSetUuid) =>
        backupSetUuid is { } uuid
            ? Fulls.LastOrDefault(full => full.BackupSetUuid == uuid)?.FileName
            : null;

    /// <summary>Earliest observation of this database. Differential catch-up begins here, not
    /// at the daemon-only <c>FirstRunUtc</c>: CLI-only and upgrade-adopted databases also need
    /// one prospective full base.</summary>
    public DateTimeOffset? FirstSeenUtc { get; set; }

    /// <summary>
    /// Null means no normal full is remembered, which is the trigger for promoting a log backup to
    /// a full.
    /// </summary>
    public DateTimeOffset? LastFullUtc { get; set; }
    public DateTimeOffset? LastCopyOnlyFullUtc { get; set; }
    public DateTimeOffset? LastDiffUtc { get; set; }
    public DateTimeOffset? LastLogUtc { get; set; }

    /// <summary>Edge-detection flags so repeated bad runs alert once, not every run.</summary>
    public bool FullAlertSent { get; set; }
    /// <summary>
    /// These flags are only stored here; they are set and cleared by their callers.
    /// </summary>
    public bool LogAlertSent { get; set; }

    /// <summary>The local date on which the "one-shot target list collapsed to zero" notice
    /// last fired — stops the recurring skip-everything condition logging hourly. Day-level
    /// dedup, matching <c>BackupJob</c>'s own no-current-full-base notice.</summary>
    public string? LastSkipNoticeDate { get; set; }
}
