/*
 * Persists job runs in a SQLite file across four areas: a journal of runs in progress with their
 * temporary paths, finished result rows, execution records with their per-line run log, and the
 * last scheduled time per job key. A run is journaled by BeginRunAsync and may gain paths through
 * AddTempPathAsync. CompleteRunAsync then moves it to job_results and deletes the journal row in
 * the same transaction, so rows left in the journal are the runs GetUnfinishedRunsAsync reports
 * after a crash. Every public method opens its own connection through OpenAsync and disposes it
 * before returning. The constructor must finish first, because Initialize creates and upgrades the
 * schema that all queries assume. Timestamps are stored as fixed-width UTC text by ToText and read
 * back by FromText, so comparisons and ORDER BY on those columns work as plain string comparisons.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VelleTor.Core.Results;

/// <summary>
/// SQLite-backed <see cref="IResultStore"/>: result records, the write-ahead <c>job_journal</c>
/// (temp-file tracking for crash recovery) and the <c>schedule_state</c> table.
/// </summary>
public sealed class SqliteResultStore : IResultStore
{
    private const int SchemaVersion = 3;

    /// <summary>
    /// The column order is the ordinal contract for ReadExecutionsAsync: position 0 is execution_id
    /// and position 7 is status. Reordering this list without changing the reader shifts every
    /// field.
    /// </summary>
    private const string ExecutionColumns =
        "execution_id, module, job, trigger, requested_by, started_utc, finished_utc, status";

    /// <summary>
    /// The same ordinal contract holds for ReadResultsAsync, positions 0 to 15. duration_ms is
    /// written by CompleteRunAsync but is not listed here, so it is never read back. execution_id
    /// and details exist only after the version 2 and 3 upgrades, which Initialize applies even to
    /// a new file.
    /// </summary>
    private const string ResultColumns =
        "id, run_id, module, job, subject, started_utc, finished_utc, size_bytes, checksum, " +
        "status, message_code, message_args, description, language, execution_id, details";

    /// <summary>
    /// Built once in the constructor and reused by every OpenAsync call. With pooling off, each
    /// call opens a fresh physical connection.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>Creates the store and its schema, if missing.</summary>
    public SqliteResultStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // The full path resolves a relative name against the current directory only to find its
        // folder. The connection string still carries the path as given.
        var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        // Skips folder creation when the directory part comes back null or empty. CreateDirectory
        // does nothing for a folder that already exists.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // ReadWriteCreate makes SQLite create the file when it is missing. With pooling off,
        // disposing a connection closes it, and no per-connection setting survives into the next
        // open, which is why OpenAsync reapplies busy_timeout.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();

        // Runs synchronously, so a locked or unreadable file surfaces as an exception from the
        // constructor rather than from the first query.
        Initialize();
    }

    /// <inheritdoc />
    public async Task BeginRunAsync(JournalEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // run_id is the journal's primary key, so beginning the same run twice fails with a
        // constraint error instead of overwriting the first entry.
        command.CommandText = """
            INSERT INTO job_journal (run_id, module, job, subject, started_utc, temp_paths)
            VALUES ($run_id, $module, $job, $subject, $started_utc, $temp_paths)
            """;
        command.Parameters.AddWithValue("$run_id", entry.RunId.ToString());
        command.Parameters.AddWithValue("$module", entry.Module);
        command.Parameters.AddWithValue("$job", entry.Job);
        // A parameter cannot take a CLR null, so DBNull.Value is how a missing subject becomes SQL
        // NULL. The same pattern recurs in every nullable parameter below.
        command.Parameters.AddWithValue("$subject", (object?)entry.Subject ?? DBNull.Value);
        command.Parameters.AddWithValue("$started_utc", ToText(entry.StartedUtc));
        // The paths are kept as one JSON array string. AddTempPathAsync and GetUnfinishedRunsAsync
        // parse the same shape.
        command.Parameters.AddWithValue("$temp_paths",
            JsonSerializer.Serialize(entry.TempPaths));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task AddTempPathAsync(Guid runId, string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The read and the rewrite share one transaction, so the JSON array is replaced as a
        // whole. If anything throws before the commit, disposing the transaction rolls it back and
        // the stored list stays as it was.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        List<string> paths;
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT temp_paths FROM job_journal WHERE run_id = $run_id";
            read.Parameters.AddWithValue("$run_id", runId.ToString());
            // A missing journal row makes the scalar null, which becomes an
            // InvalidOperationException. Adding a path for a run that was completed or never begun
            // therefore fails.
            var current = await read.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string
                ?? throw new InvalidOperationException($"Run {runId} is not in the journal.");
            // A stored JSON null deserializes to null and is treated as an empty list.
            paths = JsonSerializer.Deserialize<List<string>>(current) ?? new List<string>();
        }

        // The duplicate check ignores case. Adding "C:\Tmp\a.part" after "c:\tmp\A.PART" leaves a
        // single entry, and the first spelling is kept.
        if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase))
            paths.Add(path);

        await using var write = connection.CreateCommand();
        write.Transaction = transaction;
        write.CommandText = "UPDATE job_journal SET temp_paths = $temp_paths WHERE run_id = $run_id";
        write.Parameters.AddWithValue("$temp_paths", JsonSerializer.Serialize(paths));
        write.Parameters.AddWithValue("$run_id", runId.ToString());
        // The update is written even when no path was added, and then stores the same text again.
        await write.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<JobResult> CompleteRunAsync(
        JobResult result, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The result insert and the journal delete share this transaction, so a journal row
        // disappears only together with the arrival of its result row. A crash between the two
        // leaves the run still journaled.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // run_id is UNIQUE in job_results, so completing the same run twice fails on the insert,
        // and the journal delete is rolled back with it. The trailing SELECT returns the rowid
        // just assigned on this connection.
        insert.CommandText = """
            INSERT INTO job_results
                (run_id, module, job, subject, started_utc, finished_utc, duration_ms, size_bytes,
                 checksum, status, message_code, message_args, description, language, execution_id, details)
            VALUES
                ($run_id, $module, $job, $subject, $started_utc, $finished_utc, $duration_ms, $size_bytes,
                 $checksum, $status, $message_code, $message_args, $description, $language, $execution_id, $details);
            SELECT last_insert_rowid();
            """;
        insert.Parameters.AddWithValue("$run_id", result.RunId.ToString());
        insert.Parameters.AddWithValue("$module", result.Module);
        insert.Parameters.AddWithValue("$job", result.Job);
        insert.Parameters.AddWithValue("$subject", (object?)result.Subject ?? DBNull.Value);
        insert.Parameters.AddWithValue("$started_utc", ToText(result.StartedUtc));
        insert.Parameters.AddWithValue("$finished_utc", ToText(result.FinishedUtc));
        // The cast truncates toward zero: a duration of 1500.9 ms is stored as 1500.
        insert.Parameters.AddWithValue("$duration_ms", (long)result.Duration.TotalMilliseconds);
        insert.Parameters.AddWithValue("$size_bytes", (object?)result.SizeBytes ?? DBNull.Value);
        insert.Parameters.AddWithValue("$checksum", (object?)result.Checksum ?? DBNull.Value);
        // Enums are stored by name and read back with Enum.Parse, which throws on a name the enum
        // no longer has. Renaming a member therefore affects rows written before the rename.
        insert.Parameters.AddWithValue("$status", result.Status.ToString());
        insert.Parameters.AddWithValue("$message_code", result.MessageCode);
        // Message arguments are stored as a JSON array and come back as a List<string> in
        // ReadResultsAsync.
        insert.Parameters.AddWithValue("$message_args",
            JsonSerializer.Serialize(result.MessageArgs));
        insert.Parameters.AddWithValue("$description", result.Description);
        insert.Parameters.AddWithValue("$language", result.Language);
        insert.Parameters.AddWithValue("$execution_id",
            (object?)result.ExecutionId?.ToString() ?? DBNull.Value);
        // Serialized with ToJsonString. ReadDetails turns the text back into a JsonObject, or
        // null.
        insert.Parameters.AddWithValue("$details",
            (object?)result.Details?.ToJsonString() ?? DBNull.Value);
        var idValue = await insert.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite integers come back as Int64, so the unboxing cast matches. The value is the
        // AUTOINCREMENT key that the id-based paging methods compare against.
        var id = (long)idValue!;

        await using var remove = connection.CreateCommand();
        remove.Transaction = transaction;
        remove.CommandText = "DELETE FROM job_journal WHERE run_id = $run_id";
        remove.Parameters.AddWithValue("$run_id", result.RunId.ToString());
        await remove.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The incoming record is not modified; `with` gives the caller a copy that carries the
        // database id.
        return result with { Id = id };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<JournalEntry>> GetUnfinishedRunsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Every row here is a run that was begun and not completed, since CompleteRunAsync deletes
        // its journal row. Rows come oldest first because the started_utc text sorts in time
        // order.
        command.CommandText = """
            SELECT run_id, module, job, subject, started_utc, temp_paths
            FROM job_journal ORDER BY started_utc
            """;

        var entries = new List<JournalEntry>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The constructor arguments are positional and follow the SELECT column order. A NULL
            // subject maps to null.
            entries.Add(new JournalEntry(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                FromText(reader.GetString(4)),
                JsonSerializer.Deserialize<List<string>>(reader.GetString(5)) ?? new List<string>()));
        }

        return entries;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<JobResult>> GetRecentResultsAsync(
        int limit, string? module = null, CancellationToken cancellationToken = default)
    {
        // A limit of 0 or less throws before any connection is opened.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A null module binds as NULL, which makes the first condition true for every row, so all
        // modules are returned. Ties on finished_utc fall back to id, newest insert first.
        command.CommandText = $"""
            SELECT {ResultColumns} FROM job_results
            WHERE $module IS NULL OR module = $module
            ORDER BY finished_utc DESC, id DESC
            LIMIT $limit
            """;
        command.Parameters.AddWithValue("$module", (object?)module ?? DBNull.Value);
        command.Parameters.AddWithValue("$limit", limit);
        return await ReadResultsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<JobResult>> GetResultsSinceAsync(
        DateTimeOffset sinceUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The since bound is inclusive. Results come oldest first, the opposite order to
        // GetRecentResultsAsync.
        command.CommandText = $"""
            SELECT {ResultColumns} FROM job_results
            WHERE finished_utc >= $since
            ORDER BY finished_utc, id
            """;
        command.Parameters.AddWithValue("$since", ToText(sinceUtc));
        return await ReadResultsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<JobResult?> GetLastResultAsync(
        string module, string job, string? subject, JobStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // `subject = $subject` is never true when either side is NULL, so the second branch is
        // what matches a null subject to rows with no subject. A non-null subject never matches
        // NULL rows. The status filter is optional in the same way and compares enum names.
        command.CommandText = $"""
            SELECT {ResultColumns} FROM job_results
            WHERE module = $module AND job = $job
              AND (subject = $subject OR (subject IS NULL AND $subject IS NULL))
              AND ($status IS NULL OR status = $status)
            ORDER BY finished_utc DESC, id DESC
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$module", module);
        command.Parameters.AddWithValue("$job", job);
        command.Parameters.AddWithValue("$subject", (object?)subject ?? DBNull.Value);
        command.Parameters.AddWithValue("$status", (object?)status?.ToString() ?? DBNull.Value);

        var results = await ReadResultsAsync(command, cancellationToken).ConfigureAwait(false);
        // Returns null when no row matches the filters.
        return results.Count == 0 ? null : results[0];
    }

    /// <inheritdoc />
    public async Task<DateTimeOffset?> GetLastScheduledRunAsync(
        string jobKey, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT last_run_utc FROM schedule_state WHERE job_key = $job_key";
        command.Parameters.AddWithValue("$job_key", jobKey);
        // A missing key yields no row, so the scalar is null and the method returns null rather
        // than a default time.
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        return value is null ? null : FromText(value);
    }

    /// <inheritdoc />
    public async Task SetLastScheduledRunAsync(
        string jobKey, DateTimeOffset runUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // An upsert: a new key is inserted and an existing key has its time replaced. The stored
        // time is whatever the caller passes, even one earlier than the current value.
        command.CommandText = """
            INSERT INTO schedule_state (job_key, last_run_utc) VALUES ($job_key, $last_run_utc)
            ON CONFLICT(job_key) DO UPDATE SET last_run_utc = excluded.last_run_utc
            """;
        command.Parameters.AddWithValue("$job_key", jobKey);
        command.Parameters.AddWithValue("$last_run_utc", ToText(runUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task BeginExecutionAsync(JobExecution execution, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(execution);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // OR IGNORE means a second call with an existing execution_id changes nothing and raises
        // no error, so the first row's fields stay.
        command.CommandText = """
            INSERT OR IGNORE INTO job_executions
                (execution_id, module, job, trigger, requested_by, started_utc, finished_utc, status)
            VALUES
                ($execution_id, $module, $job, $trigger, $requested_by, $started_utc, $finished_utc, $status)
            """;
        command.Parameters.AddWithValue("$execution_id", execution.ExecutionId.ToString());
        command.Parameters.AddWithValue("$module", execution.Module);
        command.Parameters.AddWithValue("$job", execution.Job);
        command.Parameters.AddWithValue("$trigger", execution.Trigger.ToString());
        command.Parameters.AddWithValue("$requested_by", (object?)execution.RequestedBy ?? DBNull.Value);
        command.Parameters.AddWithValue("$started_utc", ToText(execution.StartedUtc));
        // An execution may be recorded as already finished. Without a finish time it counts as
        // unfinished for GetUnfinishedExecutionsAsync and is kept by PruneRunLogAsync.
        command.Parameters.AddWithValue("$finished_utc",
            execution.FinishedUtc is { } finished ? ToText(finished) : DBNull.Value);
        command.Parameters.AddWithValue("$status",
            (object?)execution.Status?.ToString() ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CompleteExecutionAsync(
        Guid executionId, DateTimeOffset finishedUtc, JobStatus status,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // An unknown id updates zero rows without an error. A repeated call overwrites the earlier
        // finish time and status.
        command.CommandText = """
            UPDATE job_executions SET finished_utc = $finished_utc, status = $status
            WHERE execution_id = $execution_id
            """;
        command.Parameters.AddWithValue("$finished_utc", ToText(finishedUtc));
        command.Parameters.AddWithValue("$status", status.ToString());
        command.Parameters.AddWithValue("$execution_id", executionId.ToString());
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task AppendLogAsync(RunLogLine line, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(line);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // seq comes from the caller and is not checked for uniqueness. GetLogLinesAsync orders by
        // seq and then by the autoincrement id, so two lines with equal seq come back in insertion
        // order.
        command.CommandText = """
            INSERT INTO run_log (execution_id, seq, ts_utc, level, subject, code, args, text, language)
            VALUES ($execution_id, $seq, $ts_utc, $level, $subject, $code, $args, $text, $language)
            """;
        command.Parameters.AddWithValue("$execution_id", line.ExecutionId.ToString());
        command.Parameters.AddWithValue("$seq", line.Seq);
        command.Parameters.AddWithValue("$ts_utc", ToText(line.TimestampUtc));
        command.Parameters.AddWithValue("$level", line.Level.ToString());
        command.Parameters.AddWithValue("$subject", (object?)line.Subject ?? DBNull.Value);
        command.Parameters.AddWithValue("$code", line.Code);
        command.Parameters.AddWithValue("$args", JsonSerializer.Serialize(line.Args));
        command.Parameters.AddWithValue("$text", line.Text);
        command.Parameters.AddWithValue("$language", line.Language);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RunLogLine>> GetLogLinesAsync(
        Guid executionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT execution_id, seq, ts_utc, level, subject, code, args, text, language
            FROM run_log WHERE execution_id = $execution_id ORDER BY seq, id
            """;
        command.Parameters.AddWithValue("$execution_id", executionId.ToString());

        var lines = new List<RunLogLine>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Level uses Enum.Parse and throws on a name the enum lacks, unlike the trigger
            // fallback in ReadExecutionsAsync.
            lines.Add(new RunLogLine(
                ExecutionId: Guid.Parse(reader.GetString(0)),
                Seq: reader.GetInt32(1),
                TimestampUtc: FromText(reader.GetString(2)),
                Level: Enum.Parse<RunLogLevel>(reader.GetString(3)),
                Subject: reader.IsDBNull(4) ? null : reader.GetString(4),
                Code: reader.GetString(5),
                Args: JsonSerializer.Deserialize<List<string>>(reader.GetString(6)) ?? new(),
                Text: reader.GetString(7),
                Language: reader.GetString(8)));
        }

        return lines;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<JobExecution>> GetExecutionsAsync(
        DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The window is half-open: a start exactly at $from is included and one exactly at $to is
        // not, so adjacent windows never overlap. rowid DESC orders executions that started at the
        // same instant by newest insert.
        command.CommandText = $"""
            SELECT {ExecutionColumns} FROM job_executions
            WHERE started_utc >= $from AND started_utc < $to
            ORDER BY started_utc DESC, rowid DESC
            """;
        command.Parameters.AddWithValue("$from", ToText(fromUtc));
        command.Parameters.AddWithValue("$to", ToText(toUtc));
        return await ReadExecutionsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<JobExecution>> GetUnfinishedExecutionsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Returns every execution row without a finish time, oldest start first.
        command.CommandText =
            $"SELECT {ExecutionColumns} FROM job_executions WHERE finished_utc IS NULL ORDER BY started_utc";
        return await ReadExecutionsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DiscardExecutionAsync(Guid executionId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Both deletes run in one transaction, so the log lines and the execution row disappear
        // together or not at all. job_results rows that carry this execution_id are left in place,
        // and an unknown id deletes nothing.
        foreach (var sql in new[]
        {
            "DELETE FROM run_log WHERE execution_id = $id",
            "DELETE FROM job_executions WHERE execution_id = $id"
        })
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$id", executionId.ToString());
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<int> PruneRunLogAsync(DateTimeOffset olderThanUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The count covers both tables: removing 40 log lines and 3 executions returns 43.
        var removed = 0;
        foreach (var sql in new[]
        {
            "DELETE FROM run_log WHERE ts_utc < $cutoff",
            // Only finished executions; a run still in progress keeps its execution row.
            "DELETE FROM job_executions WHERE started_utc < $cutoff AND finished_utc IS NOT NULL"
        })
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$cutoff", ToText(olderThanUtc));
            removed += await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Both deletes commit together; an exception before this point leaves both tables
        // unchanged.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return removed;
    }

    private static async Task<IReadOnlyList<JobExecution>> ReadExecutionsAsync(
        SqliteCommand command, CancellationToken cancellationToken)
    {
        var executions = new List<JobExecution>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            executions.Add(new JobExecution(
                ExecutionId: Guid.Parse(reader.GetString(0)),
                Module: reader.GetString(1),
                Job: reader.GetString(2),
                Trigger: Enum.TryParse<VelleTor.Core.Jobs.RunTrigger>(reader.GetString(3), out var trigger)
                    ? trigger : VelleTor.Core.Jobs.RunTrigger.Manual,
                RequestedBy: reader.IsDBNull(4) ? null : reader.GetString(4),
                StartedUtc: FromText(reader.GetString(5)),
                FinishedUtc: reader.IsDBNull(6) ? null : FromText(reader.GetString(6)),
                Status: reader.IsDBNull(7) ? null : Enum.Parse<JobStatus>(reader.GetString(7))));
        }

        return executions;
    }

    /// <summary>Reads the <c>details</c> column back into the dynamic object.</summary>
    private static System.Text.Json.Nodes.JsonObject? ReadDetails(string? text)
    {
        // Null or empty text means the row has no details.
        if (string.IsNullOrEmpty(text))
            return null;
        try
        {
            // Valid JSON that is not an object, such as an array or a number, also yields null
            // through the `as` cast.
            return System.Text.Json.Nodes.JsonNode.Parse(text) as System.Text.Json.Nodes.JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed text is read as having no details, so one damaged row does not fail the
            // whole query.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<JobResult>> GetResultsAfterIdAsync(
        long afterId, int limit, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A forward keyset page returns ids strictly greater than afterId, in ascending order.
        // With afterId 0 the page starts at the lowest id. Passing the last id of one page as the
        // afterId of the next continues without skipping or repeating rows, even while new results
        // are inserted.
        command.CommandText = $"""
            SELECT {ResultColumns} FROM job_results
            WHERE id > $after
            ORDER BY id
            LIMIT $limit
            """;
        command.Parameters.AddWithValue("$after", afterId);
        command.Parameters.AddWithValue("$limit", limit);
        return await ReadResultsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<JobResult>> GetResultsBeforeIdAsync(
        long beforeId, DateTimeOffset sinceUtc, int limit, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A backward page returns ids below beforeId, newest id first, limited to results finished
        // at or after sinceUtc.
        command.CommandText = $"""
            SELECT {ResultColumns} FROM job_results
            WHERE id < $before AND finished_utc >= $since
            ORDER BY id DESC
            LIMIT $limit
            """;
        command.Parameters.AddWithValue("$before", beforeId);
        command.Parameters.AddWithValue("$since", ToText(sinceUtc));
        command.Parameters.AddWithValue("$limit", limit);
        return await ReadResultsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<int> CountResultsAsync(
        long upToId, DateTimeOffset sinceUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Counts ids up to and including upToId, with the same sinceUtc filter as
        // GetResultsBeforeIdAsync.
        command.CommandText = """
            SELECT COUNT(*) FROM job_results
            WHERE id <= $upTo AND finished_utc >= $since
            """;
        command.Parameters.AddWithValue("$upTo", upToId);
        command.Parameters.AddWithValue("$since", ToText(sinceUtc));
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <inheritdoc />
    public async Task<long> GetLastResultIdAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // COALESCE turns the NULL that MAX gives on an empty table into 0. That is the same value
        // that starts GetResultsAfterIdAsync from the beginning.
        command.CommandText = "SELECT COALESCE(MAX(id), 0) FROM job_results";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static async Task<IReadOnlyList<JobResult>> ReadResultsAsync(
        SqliteCommand command, CancellationToken cancellationToken)
    {
        var results = new List<JobResult>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinals follow ResultColumns, and nullable columns are mapped to null through
            // IsDBNull. Guid.Parse, FromText and Enum.Parse throw on malformed stored text, which
            // fails the whole list.
            results.Add(new JobResult
            {
                Id = reader.GetInt64(0),
                RunId = Guid.Parse(reader.GetString(1)),
                Module = reader.GetString(2),
                Job = reader.GetString(3),
                Subject = reader.IsDBNull(4) ? null : reader.GetString(4),
                StartedUtc = FromText(reader.GetString(5)),
                FinishedUtc = FromText(reader.GetString(6)),
                SizeBytes = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                Checksum = reader.IsDBNull(8) ? null : reader.GetString(8),
                Status = Enum.Parse<JobStatus>(reader.GetString(9)),
                MessageCode = reader.GetString(10),
                MessageArgs = JsonSerializer.Deserialize<List<string>>(reader.GetString(11)) ?? new List<string>(),
                Description = reader.GetString(12),
                Language = reader.GetString(13),
                ExecutionId = reader.IsDBNull(14) ? null : Guid.Parse(reader.GetString(14)),
                Details = ReadDetails(reader.IsDBNull(15) ? null : reader.GetString(15))
            });
        }

        return results;
    }

    private void Initialize()
    {
        using (var initial = new SqliteConnection(_connectionString))
        {
            // Opens synchronously because this runs from the constructor.
            initial.Open();
            using (var pragma = initial.CreateCommand())
            {
                pragma.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA journal_mode = WAL;";
                pragma.ExecuteNonQuery();
            }

            // The version read, table creation, upgrades and version bump form one transaction. An
            // exception anywhere leaves the file at its previous schema and version once the
            // uncommitted transaction is disposed.
            using var transaction = initial.BeginTransaction();
            using var readVersion = initial.CreateCommand();
            readVersion.Transaction = transaction;
            // user_version is 0 for a file where it was never set, so a brand-new file runs every
            // upgrade step.
            readVersion.CommandText = "PRAGMA user_version";
            var existingVersion = Convert.ToInt32(
                readVersion.ExecuteScalar(), CultureInfo.InvariantCulture);

            using var create = initial.CreateCommand();
            create.Transaction = transaction;
            // These statements give the version 1 layout, and IF NOT EXISTS makes them no-ops on
            // an existing file. execution_id, details and the execution tables are absent here and
            // come only from the upgrade steps below.
            create.CommandText = """
                CREATE TABLE IF NOT EXISTS job_results (
                    id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    run_id        TEXT    NOT NULL UNIQUE,
                    module        TEXT    NOT NULL,
                    job           TEXT    NOT NULL,
                    subject       TEXT,
                    started_utc   TEXT    NOT NULL,
                    finished_utc  TEXT    NOT NULL,
                    duration_ms   INTEGER NOT NULL,
                    size_bytes    INTEGER,
                    checksum      TEXT,
                    status        TEXT    NOT NULL,
                    message_code  TEXT    NOT NULL,
                    message_args  TEXT    NOT NULL,
                    description   TEXT    NOT NULL,
                    language      TEXT    NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_job_results_lookup ON job_results (module, job, subject, finished_utc);
                CREATE INDEX IF NOT EXISTS ix_job_results_finished ON job_results (finished_utc);
                CREATE TABLE IF NOT EXISTS job_journal (
                    run_id       TEXT PRIMARY KEY,
                    module       TEXT NOT NULL,
                    job          TEXT NOT NULL,
                    subject      TEXT,
                    started_utc  TEXT NOT NULL,
                    temp_paths   TEXT NOT NULL DEFAULT '[]'
                );
                CREATE TABLE IF NOT EXISTS schedule_state (
                    job_key       TEXT PRIMARY KEY,
                    last_run_utc  TEXT NOT NULL
                );
                """;
            create.ExecuteNonQuery();

            // Steps run in ascending order, and each checks for its own column first, so rerunning
            // one is harmless. A file at version 2 skips step 2, runs step 3 and is bumped to 3,
            // while a file at 0 runs both steps.
            if (existingVersion < 2)
                UpgradeToVersion2(initial, transaction);
            if (existingVersion < 3)
                UpgradeToVersion3(initial, transaction);

            // A file already at or above SchemaVersion keeps its number; a higher version is not
            // lowered.
            if (existingVersion < SchemaVersion)
            {
                using var bump = initial.CreateCommand();
                bump.Transaction = transaction;
                bump.CommandText = $"PRAGMA user_version = {SchemaVersion}";
                bump.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// Schema step 3: the dynamic result object — a <c>details</c> column on
    /// <c>job_results</c>. Nullable, so an old file keeps <c>NULL</c> and every existing row
    /// reads back unchanged.
    /// </summary>
    private static void UpgradeToVersion3(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var probe = connection.CreateCommand();
        probe.Transaction = transaction;
        probe.CommandText =
            "SELECT COUNT(*) FROM pragma_table_info('job_results') WHERE name = 'details'";
        if (Convert.ToInt32(probe.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
            return;

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "ALTER TABLE job_results ADD COLUMN details TEXT";
        command.ExecuteNonQuery();
    }

    /// <summary>Schema step 2: execution identity and the run log.</summary>
    private static void UpgradeToVersion2(SqliteConnection connection, SqliteTransaction transaction)
    {
        // The same presence check as in step 3 guards the execution_id column, which keeps this
        // step safe to rerun.
        using (var probe = connection.CreateCommand())
        {
            probe.Transaction = transaction;
            probe.CommandText =
                "SELECT COUNT(*) FROM pragma_table_info('job_results') WHERE name = 'execution_id'";
            if (Convert.ToInt32(probe.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "ALTER TABLE job_results ADD COLUMN execution_id TEXT";
                command.ExecuteNonQuery();
            }
        }

        using var tables = connection.CreateCommand();
        tables.Transaction = transaction;
        // Every statement uses IF NOT EXISTS, so a file that already has these tables and indexes
        // is unchanged. The (execution_id, seq) index matches the filter and order of
        // GetLogLinesAsync, and the ts_utc index serves the prune cutoff.
        tables.CommandText = """
            CREATE INDEX IF NOT EXISTS ix_job_results_execution ON job_results (execution_id);
            CREATE TABLE IF NOT EXISTS job_executions (
                execution_id  TEXT PRIMARY KEY,
                module        TEXT NOT NULL,
                job           TEXT NOT NULL,
                trigger       TEXT NOT NULL,
                requested_by  TEXT,
                started_utc   TEXT NOT NULL,
                finished_utc  TEXT,
                status        TEXT
            );
            CREATE INDEX IF NOT EXISTS ix_job_executions_started ON job_executions (started_utc);
            CREATE TABLE IF NOT EXISTS run_log (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                execution_id  TEXT    NOT NULL,
                seq           INTEGER NOT NULL,
                ts_utc        TEXT    NOT NULL,
                level         TEXT    NOT NULL,
                subject       TEXT,
                code          TEXT    NOT NULL,
                args          TEXT    NOT NULL,
                text          TEXT    NOT NULL,
                language      TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_run_log_execution ON run_log (execution_id, seq);
            CREATE INDEX IF NOT EXISTS ix_run_log_ts ON run_log (ts_utc);
            """;
        tables.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose. Every public method does
    /// so through `await using`.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // A writer blocked by another connection waits up to 5000 ms before failing with a busy
        // error.
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA busy_timeout = 5000;";
        await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// The value is converted to UTC first, so a time of 14:30 at +02:00 is written as
    /// 12:30:00.0000000Z. Seven fraction digits hold every tick, so FromText restores the same
    /// instant. The fixed width keeps string order equal to time order for four-digit years.
    /// </summary>
    private static string ToText(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only text in the exact ToText shape parses; anything else throws FormatException. The style
    /// flags read the trailing Z as UTC and return a zero offset.
    /// </summary>
    private static DateTimeOffset FromText(string value) =>
        DateTimeOffset.ParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
