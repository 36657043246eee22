using Microsoft.Data.Sqlite;
using VelleTor.Core.Config;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

namespace VelleTor.Core.Cloud;

// The agent's only durable state. One SQLite file next to appsettings.json: a durable
// delivery obligation per VelleTor_Results row — a permanent send cursor — and the
// durability needed for confirmed acknowledgements. Each write is one transaction; a
// cursor advance commits in the same transaction as its obligations, losing nothing on
// a crash. A reset triggers a full resend — the server deduplicates by the run id.
public sealed class CloudOutbox
{
    // Versioned with PRAGMA user_version. CREATE TABLE IF NOT EXISTS lists the tables;
    // pending_acks.agent_run_id is added to v1 files, which then become v2.
    private const int SchemaVersion = 2;
    /// <summary>
    /// Each module's upload watermark lives in meta under this prefix plus the module name.
    /// ClearRuns and HasQueueState match it with LIKE 'uploads_cursor:%', so the prefix and those
    /// patterns must change together.
    /// </summary>
    private const string UploadCursorPrefix = "uploads_cursor:";
    private const string HistoryKey = "history";

    /// <summary>
    /// Rejection-log cap. Each trim keeps the newest 200 ids. For example, with MAX(id) = 450 it
    /// deletes ids up to 250 and leaves 251..450. AUTOINCREMENT never reuses an id, so the newest
    /// rows always have the highest ids.
    /// </summary>
    private const int KeepRejected = 200;

    private readonly string _connectionString;

    public CloudOutbox(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // The directory is taken from the full path so a bare file name resolves against the
        // current directory. GetDirectoryName returns null for a root path, which is why the null
        // check guards CreateDirectory.
        var dir = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Pooling is off, so disposing each connection really closes the file handle. Every public
        // method opens and closes its own connection.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString();

        // The schema is created or migrated before the instance is usable. An unopenable file
        // fails the constructor rather than the first call.
        Initialize();
    }

    // The local ID of the last VelleTor_Results row covered by the cursor.
    public long? GetCursor()
    {
        using var connection = Open();
        var value = ReadMeta(connection, "results_cursor");
        // A stored value that is not an integer throws here rather than being treated as absent. A
        // missing key means no result has been covered yet.
        return value is null ? null : long.Parse(value, CultureInfo.InvariantCulture);
    }

    public void SetCursor(long resultId)
    {
        using var connection = Open();
        // This writes without a transaction, so it moves the cursor with no obligations attached.
        // Enqueue is the path that pairs the two.
        WriteMeta(connection, transaction: null, "results_cursor",
            resultId.ToString(CultureInfo.InvariantCulture));
    }

    // Adds delivery obligations (duplicates are ignored) and advances the cursor in one
    // transaction. Zero obligations is a valid call: a result run whose outcomes were all
    // reported earlier still advances the cursor. id.ToString("D") — lowercase hyphenated,
    // matching the server's Guid.ToString("D").
    public void Enqueue(
        IReadOnlyList<(long ResultId, Guid AgentRunId, string Payload)> runs,
        long newCursor, DateTimeOffset nowUtc)
        => Enqueue(runs, "results_cursor", newCursor.ToString(CultureInfo.InvariantCulture), nowUtc);

    // The pre-agent history rides the same transaction, enqueued alongside the first run.
    // The skipped backlog is recorded in the same transaction, so a crash never keeps
    // one without the other.
    public void EnqueueHistory(
        IReadOnlyList<(long ResultId, Guid AgentRunId, string Payload)> runs,
        CloudHistory history, DateTimeOffset nowUtc)
        => Enqueue(runs, HistoryKey, JsonSerializer.Serialize(history, JsonDefaults.Options), nowUtc);

    private void Enqueue(
        IReadOnlyList<(long ResultId, Guid AgentRunId, string Payload)> runs,
        string metaKey, string metaValue, DateTimeOffset nowUtc)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        // An empty list still commits the meta write below, which is how a run with nothing new to
        // report advances the cursor.
        foreach (var (resultId, agentRunId, payload) in runs)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // INSERT OR IGNORE relies on the UNIQUE agent_run_id, so re-enqueueing a run already
            // queued keeps its original attempts and schedule. next_attempt_utc starts equal to
            // created_utc, so the row is due at once.
            command.CommandText = """
                INSERT OR IGNORE INTO outbox_runs (agent_run_id, result_id, payload, attempts, next_attempt_utc, created_utc)
                VALUES ($run, $result, $payload, 0, $created, $created)
                """;
            command.Parameters.AddWithValue("$run", agentRunId.ToString("D"));
            command.Parameters.AddWithValue("$result", resultId);
            command.Parameters.AddWithValue("$payload", payload);
            command.Parameters.AddWithValue("$created", Text(nowUtc));
            command.ExecuteNonQuery();
        }

        // The meta write comes after every insert in the same transaction, so a crash leaves
        // either all obligations plus the new cursor, or neither.
        WriteMeta(connection, transaction, metaKey, metaValue);
        transaction.Commit();
    }

    // Due obligations, oldest first; the short batch keeps each POST small and bounded.
    public IReadOnlyList<OutboxRun> GetDue(int limit, DateTimeOffset nowUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // next_attempt_utc is compared as text. That is correct only because Text() writes
        // fixed-width UTC, so string order matches time order. ORDER BY id gives insertion order
        // because ids only grow.
        command.CommandText = """
            SELECT id, agent_run_id, result_id, payload, attempts FROM outbox_runs
            WHERE next_attempt_utc <= $now ORDER BY id LIMIT $limit
            """;
        command.Parameters.AddWithValue("$now", Text(nowUtc));
        // In SQLite a negative LIMIT returns every due row.
        command.Parameters.AddWithValue("$limit", limit);

        var items = new List<OutboxRun>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new OutboxRun(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetInt64(2),
                reader.GetString(3),
                reader.GetInt32(4)));
        }
        return items;
    }

    public int Count()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM outbox_runs";
        // COUNT(*) comes back as a 64-bit integer, and Convert narrows it to int.
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // Removes delivered obligations (one transaction).
    public void Remove(IEnumerable<long> ids)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // An empty id list commits an empty transaction. An id that is no longer present deletes
        // nothing and is not an error.
        foreach (var id in ids)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM outbox_runs WHERE id = $id";
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public void Postpone(long id, DateTimeOffset nextAttemptUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // attempts grows only here and in PostponeUpload, never on enqueue. A missing id updates
        // nothing.
        command.CommandText = "UPDATE outbox_runs SET attempts = attempts + 1, next_attempt_utc = $next WHERE id = $id";
        command.Parameters.AddWithValue("$next", Text(nextAttemptUtc));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    // A permanent rejection drops the obligation and records the rejection (one
    // transaction): the cursor still advances, the run is not resent in a loop.
    public void Reject(long id, string agentRunId, string error, DateTimeOffset nowUtc)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        // The statements run in this order. The obligation is deleted, then the rejection is
        // logged, then the log is trimmed, so the trim sees the newly inserted row and always
        // keeps it.
        foreach (var sql in new[]
                 {
                     "DELETE FROM outbox_runs WHERE id = $id",
                     "INSERT INTO rejected_runs (agent_run_id, error, rejected_utc) VALUES ($run, $error, $now)",
                     "DELETE FROM rejected_runs WHERE id <= (SELECT MAX(id) FROM rejected_runs) - " + KeepRejected,
                 })
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            // Parameters are bound by which placeholders each statement contains. The trim
            // statement has none, and its cap is concatenated from a constant.
            if (sql.Contains("$id", StringComparison.Ordinal))
            {
                command.Parameters.AddWithValue("$id", id);
            }
            if (sql.Contains("$run", StringComparison.Ordinal))
            {
                command.Parameters.AddWithValue("$run", agentRunId);
                command.Parameters.AddWithValue("$error", error);
                command.Parameters.AddWithValue("$now", Text(nowUtc));
            }
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public int RejectedCount()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM rejected_runs";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // Clears the queued runs and uploads and their cursors so they are re-delivered
    // in full; the rejection log and pending acknowledgements are left alone. A reset
    // abandons an in-flight resync, so its history is marked not started first
    // rather than left forever "running" with stale counters.
    public void ClearRuns()
    {
        // The history is saved on its own connection before the clearing transaction. A crash
        // between the two leaves the queue intact and the resync merely not started, which the
        // next resync can recover from.
        var history = GetHistory();
        // Only an unfinished, started resync is touched. A completed history keeps its Done state
        // across the reset.
        if (history is not null && !history.Done && history.Started)
        {
            history.Started = false;
            SaveHistory(history);
        }

        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var sql in new[]
                 {
                     "DELETE FROM outbox_runs",
                     "DELETE FROM outbox_uploads",
                     "DELETE FROM meta WHERE key = 'results_cursor' OR key LIKE 'uploads_cursor:%'",
                 })
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    // Drops every queue, cursor, acknowledgement and history — the whole agent state,
    // for when the file must be rebuilt from zero.
    public void ClearAll()
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var sql in new[]
                 {
                     "DELETE FROM outbox_runs",
                     "DELETE FROM outbox_uploads",
                     "DELETE FROM rejected_runs",
                     "DELETE FROM pending_acks",
                     "DELETE FROM meta",
                 })
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    // Outcomes of portal commands, durable across the POST and a crash. The primary
    // key is the command id; everything else (outcome, message, run) survives a restart.
    public void AddPendingAck(PendingAck ack)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // INSERT OR REPLACE on command_id overwrites every column of an existing ack for the same
        // command. Fields left null in the argument clear the stored values.
        command.CommandText = """
            INSERT OR REPLACE INTO pending_acks (command_id, trigger_id, command, created_utc, status, message_code, agent_run_id)
            VALUES ($id, $trigger, $command, $created, $status, $code, $run)
            """;
        command.Parameters.AddWithValue("$id", ack.CommandId);
        command.Parameters.AddWithValue("$trigger", ack.TriggerId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$command", ack.Command);
        command.Parameters.AddWithValue("$created", Text(ack.CreatedUtc));
        command.Parameters.AddWithValue("$status", ack.Status ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$code", ack.MessageCode ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$run", ack.AgentRunId?.ToString("D") ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    public IReadOnlyList<PendingAck> GetPendingAcks()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The ORDER BY gives a stable order by command id rather than by creation time.
        command.CommandText = "SELECT command_id, trigger_id, command, created_utc, status, message_code, agent_run_id FROM pending_acks ORDER BY command_id";

        var items = new List<PendingAck>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new PendingAck(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? null : Guid.Parse(reader.GetString(1)),
                reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : Guid.Parse(reader.GetString(6))));
        }
        return items;
    }

    public void SetAckOutcome(long commandId, string status, string? messageCode, Guid? agentRunId = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Every column is overwritten. Omitting agentRunId stores NULL even if a run id was
        // recorded earlier.
        command.CommandText = "UPDATE pending_acks SET status = $status, message_code = $code, agent_run_id = $run WHERE command_id = $id";
        command.Parameters.AddWithValue("$run", agentRunId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$code", messageCode ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$id", commandId);
        command.ExecuteNonQuery();
    }

    public void RemovePendingAck(long commandId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM pending_acks WHERE command_id = $id";
        command.Parameters.AddWithValue("$id", commandId);
        command.ExecuteNonQuery();
    }

    // One history-upload watermark per module — "machine uploaded up to this
    // modified_utc". Independent of the run-log queues.
    public DateTimeOffset? GetUploadCursor(string module)
    {
        using var connection = Open();
        var value = ReadMeta(connection, UploadCursorPrefix + module);
        // Values written by Text() round-trip to UTC at 100 ns precision.
        return value is null ? null : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public void SetUploadCursor(string module, DateTimeOffset cursor)
    {
        using var connection = Open();
        // Like SetCursor, this moves the watermark without enqueueing anything.
        WriteMeta(connection, transaction: null, UploadCursorPrefix + module, Text(cursor));
    }

    // Queued snapshot envelopes plus the cursor advance, in one transaction.
    public void EnqueueUploads(string module,
        IReadOnlyList<(string Endpoint, Guid IdempotencyKey, string Payload)> items,
        DateTimeOffset newCursor, DateTimeOffset nowUtc)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        foreach (var (endpoint, idempotencyKey, payload) in items)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The UNIQUE idempotency_key makes re-enqueueing the same envelope a no-op.
            command.CommandText = """
                INSERT OR IGNORE INTO outbox_uploads (module, endpoint, idempotency_key, payload, attempts, next_attempt_utc, created_utc)
                VALUES ($module, $endpoint, $key, $payload, 0, $created, $created)
                """;
            command.Parameters.AddWithValue("$module", module);
            command.Parameters.AddWithValue("$endpoint", endpoint);
            command.Parameters.AddWithValue("$key", idempotencyKey.ToString("D"));
            command.Parameters.AddWithValue("$payload", payload);
            command.Parameters.AddWithValue("$created", Text(nowUtc));
            command.ExecuteNonQuery();
        }

        // The watermark advances only together with its envelopes. An empty list still advances
        // it.
        WriteMeta(connection, transaction, UploadCursorPrefix + module, Text(newCursor));
        transaction.Commit();
    }

    public IReadOnlyList<OutboxUpload> GetDueUploads(int limit, DateTimeOffset nowUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, module, endpoint, idempotency_key, payload, attempts, created_utc FROM outbox_uploads
            WHERE next_attempt_utc <= $now ORDER BY id LIMIT $limit
            """;
        command.Parameters.AddWithValue("$now", Text(nowUtc));
        command.Parameters.AddWithValue("$limit", limit);

        var items = new List<OutboxUpload>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new OutboxUpload(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetInt32(5),
                DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        }
        return items;
    }

    public int UploadCount()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM outbox_uploads";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void RemoveUpload(long id)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM outbox_uploads WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public void PostponeUpload(long id, DateTimeOffset nextAttemptUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE outbox_uploads SET attempts = attempts + 1, next_attempt_utc = $next WHERE id = $id";
        command.Parameters.AddWithValue("$next", Text(nextAttemptUtc));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    // Upload envelopes share the rejection log: the idempotency key stands
    // in for the run id.
    public void RejectUpload(long id, string idempotencyKey, string error, DateTimeOffset nowUtc)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        // Same order and trim rule as in Reject. The shared cap means upload rejections can push
        // run rejections out of the log.
        foreach (var sql in new[]
                 {
                     "DELETE FROM outbox_uploads WHERE id = $id",
                     "INSERT INTO rejected_runs (agent_run_id, error, rejected_utc) VALUES ($run, $error, $now)",
                     "DELETE FROM rejected_runs WHERE id <= (SELECT MAX(id) FROM rejected_runs) - " + KeepRejected,
                 })
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            if (sql.Contains("$id", StringComparison.Ordinal))
            {
                command.Parameters.AddWithValue("$id", id);
            }
            if (sql.Contains("$run", StringComparison.Ordinal))
            {
                command.Parameters.AddWithValue("$run", idempotencyKey);
                command.Parameters.AddWithValue("$error", error);
                command.Parameters.AddWithValue("$now", Text(nowUtc));
            }
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    // The historical backlog counters. Not part of the queue state: HasQueueState
    // ignores them. A null result means the file has no history (or was reset);
    // a corrupt value is treated the same way.
    public CloudHistory? GetHistory()
    {
        using var connection = Open();
        var value = ReadMeta(connection, HistoryKey);
        // A missing key and a JSON value that fails to parse both come back as null. Callers
        // cannot tell a reset file from a damaged value.
        if (value is null)
        {
            return null;
        }

        try
        {
            // JSON "null" deserializes to null as well.
            return JsonSerializer.Deserialize<CloudHistory>(value, JsonDefaults.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void SaveHistory(CloudHistory history)
    {
        // A null history is refused rather than stored as JSON "null".
        ArgumentNullException.ThrowIfNull(history);
        using var connection = Open();
        // This writes only the history key, outside any transaction.
        WriteMeta(connection, transaction: null, HistoryKey,
            JsonSerializer.Serialize(history, JsonDefaults.Options));
    }

    // Queued obligations with result ids up to top — the resync's queued runs, measured
    // for the progress line. Live runs queued while the resync runs may overcount,
    // bounded and transient.
    public int CountQueuedUpTo(long top)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // This counts by result_id, not by enqueue time, so live runs with ids up to top are
        // included too.
        command.CommandText = "SELECT COUNT(*) FROM outbox_runs WHERE result_id <= $top";
        command.Parameters.AddWithValue("$top", top);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public CloudHistoryProgress? GetHistoryProgress()
    {
        var history = GetHistory();
        if (history is null)
        {
            return null;
        }

        // Worked example: RunsTotal 100 and LogsTotal 20 give total 120.
        var total = history.RunsTotal + history.LogsTotal;
        if (history.Done)
        {
            return new CloudHistoryProgress(Done: true, total, total);
        }

        if (!history.Started)
        {
            // A resync that was never started, or was reset by ClearRuns, reports 0 of 0 rather
            // than a partial total.
            return new CloudHistoryProgress(Done: false, 0, 0);
        }

        // Listed history runs count as shipped once no longer queued. The saturating
        // terms absorb live runs enqueued while the resync runs.
        var unshippedRuns = Math.Max(0, history.RunsListedCount - CountQueuedUpTo(history.Top));
        return new CloudHistoryProgress(Done: false, Math.Min(total, unshippedRuns + history.LogsSent), total);
    }

    // True when anything besides the agent's identity rows is queued — it tells
    // "nothing queued" from "waiting for config". The history counters are backlog
    // measurement, not queue state: a resync alone must not read as "config seen".
    public bool HasQueueState()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Cursor keys count as state even with empty queues. That is what separates a file that
        // has seen config from a fresh one. The history key is deliberately not counted.
        command.CommandText = """
            SELECT (SELECT COUNT(*) FROM outbox_runs) + (SELECT COUNT(*) FROM outbox_uploads)
                 + (SELECT COUNT(*) FROM meta WHERE key = 'results_cursor' OR key LIKE 'uploads_cursor:%')
            """;
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    // UTC, fixed width: lexicographic order equals chronological order.
    internal static string Text(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    private static string? ReadMeta(SqliteConnection connection, string key)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM meta WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        // A missing row gives null. The value column is NOT NULL TEXT, so a present key yields a
        // string.
        return command.ExecuteScalar() as string;
    }

    private static void WriteMeta(
        SqliteConnection connection, SqliteTransaction? transaction, string key, string value)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // This upsert keeps the row's key and replaces only its value.
        command.CommandText = """
            INSERT INTO meta (key, value) VALUES ($key, $value)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    // busy_timeout: transient lock contention waits instead of failing.
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var busy = connection.CreateCommand();
        // busy_timeout is per connection, so it must be set on every Open. The 5000 ms wait
        // applies before SQLITE_BUSY surfaces as an exception.
        busy.CommandText = "PRAGMA busy_timeout = 5000;";
        busy.ExecuteNonQuery();
        return connection;
    }

    private void Initialize()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            // WAL mode is stored in the database file, so setting it once here covers later
            // connections. It cannot be changed inside a transaction, which is why it runs before
            // BeginTransaction.
            pragma.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA journal_mode = WAL;";
            pragma.ExecuteNonQuery();
        }

        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Every statement is IF NOT EXISTS, so rerunning on an existing file changes nothing.
        // user_version is written as the last step inside the same transaction.
        command.CommandText = $"""
            CREATE TABLE IF NOT EXISTS meta (
                key    TEXT PRIMARY KEY,
                value  TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS outbox_runs (
                id                INTEGER PRIMARY KEY AUTOINCREMENT,
                agent_run_id      TEXT    NOT NULL UNIQUE,
                result_id         INTEGER NOT NULL,
                payload           TEXT    NOT NULL,
                attempts          INTEGER NOT NULL DEFAULT 0,
                next_attempt_utc  TEXT    NOT NULL,
                created_utc       TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_outbox_runs_due ON outbox_runs (next_attempt_utc);
            CREATE TABLE IF NOT EXISTS rejected_runs (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                agent_run_id  TEXT NOT NULL,
                error         TEXT NOT NULL,
                rejected_utc  TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS pending_acks (
                command_id    INTEGER PRIMARY KEY,
                trigger_id    TEXT,
                command       TEXT NOT NULL,
                created_utc   TEXT NOT NULL,
                status        TEXT,
                message_code  TEXT,
                agent_run_id  TEXT
            );
            CREATE TABLE IF NOT EXISTS outbox_uploads (
                id                INTEGER PRIMARY KEY AUTOINCREMENT,
                module            TEXT    NOT NULL,
                endpoint          TEXT    NOT NULL,
                idempotency_key   TEXT    NOT NULL UNIQUE,
                payload           TEXT    NOT NULL,
                attempts          INTEGER NOT NULL DEFAULT 0,
                next_attempt_utc  TEXT    NOT NULL,
                created_utc       TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_outbox_uploads_due ON outbox_uploads (next_attempt_utc);
            PRAGMA user_version = {SchemaVersion};
            """;
        command.ExecuteNonQuery();

        // Incremental migrations, additive ALTER TABLE only. Older files may lack
        // pending_acks.agent_run_id, which the code binds; the ADD runs in this transaction.
        if (!HasColumn(connection, transaction, "pending_acks", "agent_run_id"))
        {
            using var alter = connection.CreateCommand();
            alter.Transaction = transaction;
            alter.CommandText = "ALTER TABLE pending_acks ADD COLUMN agent_run_id TEXT";
            alter.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    private static bool HasColumn(
        SqliteConnection connection, SqliteTransaction transaction, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA table_info(" + table + ")";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column 1 of table_info is the column name, compared here case-sensitively.
            if (string.Equals(reader.GetString(1), column, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
