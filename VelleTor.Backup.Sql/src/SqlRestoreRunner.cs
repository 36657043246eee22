using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using VelleTor.Core;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

/// <summary>
/// The restore test: move files to another folder, restore under a
/// disposable <c>VelleTor_Test_</c> name, check it, and drop it — so the test
/// never impersonates a real database. One runner serves the GUI test and the restore-test job.
/// </summary>
public sealed class SqlRestoreRunner
{
    private readonly SqlConnectionFactory factory;

    /// <summary>
    /// Entries kept from <c>DBCC CHECKDB</c>; a damaged backup can fail hundreds
    /// of checks and the unbounded set would dilute the run report.
    /// </summary>
    public const int MaxCheckDbMessages = 5;

    /// <summary>A message longer than this is cut off, so the log is not diluted by one wall of text.</summary>
    private const int MaxMessageLength = 500;

    // ───────────────────────────────────────────────────────────────────────
    // Stage 3 — dropping the test database
    // ───────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Gives <c>DROP DATABASE</c> time to wait for a server-side undo phase.
    /// A file that is alone on its volume — a dedicated drive for the
    /// restored files — puts shrink and scale work outside the command timeout,
    /// and a blunt drop then fails at 30 seconds even though the database and its
    /// files go away a little later.
    /// </summary>
    private const int DropTimeoutSeconds = 600;

    /// <summary>
    /// How long a drop waits for a restore still running on the test database to
    /// end — 60 seconds.
    /// </summary>
    private const int RestoreWaitSeconds = 60;
    private const int RestoreWaitPollMilliseconds = 250;

    /// <summary>The whole budget <see cref="DropTestDatabaseAsync"/> may spend on transient errors.</summary>
    private const int RetryBudgetSeconds = 60;

    public SqlRestoreRunner(SqlConnectionFactory factory) => this.factory = factory;

    /// <summary>
    /// Lists the files inside a backup file (<c>RESTORE FILELISTONLY … WITH CHECKSUM</c>).
    /// The path is as the server sees it.
    /// </summary>
    public async Task<IReadOnlyList<RestoreFileEntry>> ReadFileListAsync(
        string serverSidePath,
        CancellationToken cancellationToken = default)
    {
        // A blank path fails here as an argument error, before any connection is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(serverSidePath);
        var context = new SqlErrorContext(SqlOperation.Restore, factory.Server, null, Path: serverSidePath);
        return await SqlExec.RunAsync(factory, context, async connection =>
        {
            // A timeout of zero means no limit: reading the file list of a large backup can
            // outlast a normal command timeout.
            await using var command = SqlExec.Command(
                connection,
                "RESTORE FILELISTONLY FROM DISK = @path WITH CHECKSUM;",
                timeoutSeconds: 0);
            SqlExec.AddText(command, "@path", serverSidePath, size: 1024);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            return RestoreFileEntry.ReadAll(reader);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads where the instance puts data and log files — the defaults to start the
    /// restore test from, with a fallback to the server's own <c>master</c> database.
    /// </summary>
    public async Task<RestoreTargetFolders> GetTargetFoldersAsync(CancellationToken cancellationToken = default)
    {
        var context = new SqlErrorContext(SqlOperation.Query, factory.Server);
        var paths = await SqlExec.RunAsync(factory, context, async connection =>
        {
            await using var command = SqlExec.Command(
                connection,
                """
                SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(1024)),
                       CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(1024)),
                       (SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND file_id = 1),
                       (SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND file_id = 2);
                """);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // The SELECT has no FROM over a table, so it always returns exactly one row; the
            // result of ReadAsync is not checked for that reason.
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            return (
                DefaultData: SqlExec.GetStringOrNull(reader, 0),
                DefaultLog: SqlExec.GetStringOrNull(reader, 1),
                MasterData: SqlExec.GetStringOrNull(reader, 2),
                MasterLog: SqlExec.GetStringOrNull(reader, 3));
        }, cancellationToken).ConfigureAwait(false);

        // SQL-1108 is reused here with a count of "0", so callers see the same code as for a
        // refused server-state read.
        return ChooseFolders(paths.DefaultData, paths.DefaultLog, paths.MasterData, paths.MasterLog)
               ?? throw new SdlException(
                      new LocalizedMessage("SQL-1108", [factory.Server, "0"]),
                      "Neither SERVERPROPERTY('InstanceDefaultDataPath') nor sys.master_files gave a data folder for the restore test.");
    }

    /// <summary>
    /// The instance defaults win; failing them, the folder holding <c>master</c>'s
    /// files. <c>null</c> when neither answered.
    /// </summary>
    internal static RestoreTargetFolders? ChooseFolders(
        string? defaultData,
        string? defaultLog,
        string? masterDataFile,
        string? masterLogFile)
    {
        // A blank instance default counts as missing, so the master folder takes over; for example
        // a null default data path with master at a data file path gives that file's folder.
        var data = !string.IsNullOrWhiteSpace(defaultData)
            ? defaultData
            : !string.IsNullOrWhiteSpace(masterDataFile)
                ? RestorePaths.DirectoryOf(masterDataFile)
                : null;
        // Without a data folder there is nothing to restore into, so the caller gets null rather
        // than a half-filled result.
        if (string.IsNullOrEmpty(data))
        {
            return null;
        }

        var log = !string.IsNullOrWhiteSpace(defaultLog)
            ? defaultLog
            : !string.IsNullOrWhiteSpace(masterLogFile)
                ? RestorePaths.DirectoryOf(masterLogFile)
                : null;
        // A missing log folder falls back to the data folder, so both data and log files then land
        // in one place.
        return new RestoreTargetFolders(data, string.IsNullOrEmpty(log) ? data : log);
    }

    /// <summary>
    /// Reads the free space of the volumes the instance's database files live on
    /// (<c>sys.dm_os_volume_stats</c>); the restore check reads the
    /// target folders out of this list. The DMF needs <c>VIEW SERVER STATE</c>,
    /// and a server that refuses it yields <c>null</c>, so the writing operation
    /// still goes ahead with no space check.
    /// </summary>
    public async Task<IReadOnlyList<VolumeSpace>?> ReadVolumesAsync(
        CancellationToken cancellationToken = default)
    {
        var context = new SqlErrorContext(SqlOperation.Query, factory.Server);
        try
        {
            // The query returns one row per database file, so a volume holding several files
            // appears several times; RestorePaths.CheckSpace receives the list as it is.
            return await SqlExec.RunAsync(factory, context, async connection =>
            {
                var volumes = new List<VolumeSpace>();
                await using var command = SqlExec.Command(
                    connection,
                    """
                    SELECT vs.volume_mount_point, vs.available_bytes, vs.total_bytes, mf.physical_name
                    FROM sys.master_files AS mf
                    CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) AS vs;
                    """);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    volumes.Add(new VolumeSpace(
                        SqlExec.GetStringOrNull(reader, 0),
                        SqlExec.GetInt64OrZero(reader, 1),
                        SqlExec.GetInt64OrZero(reader, 2),
                        SqlExec.GetStringOrNull(reader, 3)));
                }

                return volumes;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (SdlException exception) when (exception.UserMessage.Code == "SQL-1108")
        {
            // VIEW SERVER STATE refused: no space check, not a failed operation.
            return null;
        }
    }

    /// <summary>
    /// Reads the volumes and checks a restore's <see cref="RestoreMove"/> targets
    /// and the source volumes against them, with
    /// <paramref name="reserveBytes"/> held back on every volume.
    /// </summary>
    public async Task<RestoreSpaceCheck> CheckSpaceAsync(
        IReadOnlyList<RestoreMove> moves,
        long reserveBytes = 0,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(moves);
        var volumes = await ReadVolumesAsync(cancellationToken).ConfigureAwait(false);
        // With no volume list the check reports no short volume, so a refused space read never
        // blocks the restore.
        return volumes == null
            ? new RestoreSpaceCheck(null, [])
            : RestorePaths.CheckSpace(moves, volumes, reserveBytes);
    }

    /// <summary>
    /// The pre-restore space gate: one actionable message naming an
    /// insufficient volume, instead of the server's OS "disk full".
    /// </summary>
    public async Task<RestoreSpaceCheck> EnsureSpaceAsync(
        IReadOnlyList<RestoreMove> moves,
        long reserveBytes = 0,
        CancellationToken cancellationToken = default)
    {
        var check = await CheckSpaceAsync(moves, reserveBytes, cancellationToken).ConfigureAwait(false);
        // Only the first short volume is reported; an unknown available size is shown as zero
        // bytes.
        if (check.FirstShort is { } need)
        {
            throw new SdlException(
                new LocalizedMessage(
                    "SQL-1203",
                    [need.Folder, ByteSize.Format(need.RequiredBytes), ByteSize.Format(need.AvailableBytes ?? 0)]),
                $"Restore test needs {need.RequiredBytes} bytes in '{need.Folder}', {need.AvailableBytes} available.");
        }

        return check;
    }

    /// <summary>
    /// Restores <paramref name="step"/>'s file under its disposable name:
    /// a full restore with its <c>MOVE</c> clauses, or a chain step with
    /// <c>NORECOVERY</c> / <c>RECOVERY</c>. After the final recovery, ownership goes
    /// to the login. <paramref name="progress"/> receives the percentage the server
    /// reports through <c>STATS</c>.
    /// </summary>
    public async Task RestoreAsync(
        RestoreStep step,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(step);
        // The name check runs before anything reaches the server, so a real database name is
        // refused up front.
        RestoreTestName.EnsureTestName(step.TestDatabase);
        ArgumentException.ThrowIfNullOrWhiteSpace(step.ServerSidePath);

        var moves = step.Moves ?? [];
        // A full restore needs a MOVE for every file or the server would reuse the original paths;
        // a chain step restores over the files already in place and sends no moves.
        if (step.Kind == BackupKind.Full && moves.Count == 0)
        {
            throw new ArgumentException("A full restore needs the file moves.", nameof(step));
        }

        var context = new SqlErrorContext(SqlOperation.Restore, factory.Server, step.TestDatabase, step.ServerSidePath);

        // MOVE needs server-level admin: a login without it is
        // refused here, before the backup file is opened.
        if (step.Kind == BackupKind.Full)
        {
            // Chain steps skip this check because the full step that began the chain already ran
            // it.
            await EnsureRestoreTestPrivilegeAsync(context, cancellationToken).ConfigureAwait(false);
        }

        await SqlLongCommand.RunAsync(
                factory,
                RestoreCommands.Restore(step.Kind, moves.Count, step.Recover),
                context,
                progress,
                command =>
                {
                    SqlExec.AddName(command, "@db", step.TestDatabase);
                    SqlExec.AddText(command, "@path", step.ServerSidePath, 1024);
                    if (step.Kind == BackupKind.Full)
                    {
                        RestoreCommands.AddMoves(command, moves);
                    }
                },
                cancellationToken)
            .ConfigureAwait(false);

        // After the final recovery the test database is handed to the restoring
        // login unless it is sysadmin; a database left WITH NORECOVERY cannot
        // change ownership.
        if (step.Recover)
        {
            await SqlExec.RunAsync(factory, context, async connection =>
            {
                await using var command = SqlExec.Command(
                    connection,
                    """
                    IF IS_SRVROLEMEMBER(N'sysadmin') = 1
                        RETURN;
                    DECLARE @sql nvarchar(max) = N'ALTER AUTHORIZATION ON DATABASE::' + QUOTENAME(@db) + N' TO ' + QUOTENAME(SUSER_SNAME()) + N';';
                    EXEC sys.sp_executesql @sql;
                    """);
                SqlExec.AddName(command, "@db", step.TestDatabase);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                return 0;
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The server-level check before the first test restore, as the
    /// restore-test capability screen asks it.
    /// </summary>
    public Task EnsureRestorePrivilegeAsync(CancellationToken cancellationToken = default) =>
        EnsureRestoreTestPrivilegeAsync(new SqlErrorContext(SqlOperation.Restore, factory.Server), cancellationToken);

    /// <summary>
    /// Names the login and the missing privilege instead of letting the restore
    /// time out empty.
    /// </summary>
    /// <remarks>
    /// A <c>RESTORE</c> with <c>MOVE</c> under a <c>VelleTor_Test_</c> name creates
    /// the test database, and that needs <c>CONTROL SERVER</c> or sysadmin. A
    /// narrower login is refused here, before the file is touched.
    /// </remarks>
    private async Task EnsureRestoreTestPrivilegeAsync(SqlErrorContext context, CancellationToken cancellationToken)
    {
        var privilege = await SqlExec.RunAsync(factory, context, async connection =>
        {
            await using var command = SqlExec.Command(
                connection,
                "SELECT ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, N'CONTROL SERVER'), 0), SUSER_SNAME();");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            // HAS_PERMS_BY_NAME can return NULL, which ISNULL turns into 0 so the login counts as
            // lacking the permission; a null login name falls back to the name the factory shows.
            return (ControlServer: SqlExec.GetInt32OrNull(reader, 0) == 1, Login: SqlExec.GetStringOrNull(reader, 1) ?? factory.LoginDisplayName);
        }, cancellationToken).ConfigureAwait(false);

        if (!privilege.ControlServer)
        {
            throw new SdlException(
                new LocalizedMessage("SQL-1210", [privilege.Login]),
                $"Login '{privilege.Login}' has neither sysadmin nor CONTROL SERVER; the restore test would leave an undroppable database.");
        }
    }

    // ───────────────────────────────────────────────────────────────────────
    // Stage 2 — checking the test database
    // ───────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Runs <c>DBCC CHECKDB … WITH NO_INFOMSGS, ALL_ERRORMSGS</c> and reads its
    /// findings off the message stream.
    /// </summary>
    /// <remarks>
    /// <c>NO_INFOMSGS</c> cuts the informational chatter at the source and
    /// <c>ALL_ERRORMSGS</c> keeps every finding, so the result carries only
    /// findings and errors.
    /// </remarks>
    public async Task<CheckDbResult> CheckDatabaseAsync(
        string testDatabase,
        CancellationToken cancellationToken = default)
    {
        RestoreTestName.EnsureTestName(testDatabase);
        var context = new SqlErrorContext(SqlOperation.CheckDb, factory.Server, testDatabase);
        // returnErrors collects the messages CHECKDB sends in the stream so they can be sorted
        // into findings and failures below.
        var stream = await SqlLongCommand.RunAsync(
                factory,
                "DBCC CHECKDB (@db) WITH NO_INFOMSGS, ALL_ERRORMSGS;",
                context,
                progress: null,
                command => SqlExec.AddName(command, "@db", testDatabase),
                cancellationToken,
                returnErrors: true)
            .ConfigureAwait(false);

        return Evaluate(stream.Errors, context);
    }

    /// <summary>
    /// Findings and blocking errors of a CHECKDB message stream. An
    /// operational error <em>inside</em> the stream — a timeout, a lock budget, a
    /// login failure — is the same failure the enveloping SqlException gets, so it
    /// goes through the translator rather than being read as "no findings".
    /// </summary>
    internal static CheckDbResult Evaluate(IReadOnlyList<SqlErrorRecord> errors, SqlErrorContext context)
    {
        // One operational error makes the whole result untrustworthy, so the check throws instead
        // of reporting partial findings.
        if (errors.Any(e => IsOperationalError(e.Number)))
        {
            throw SqlErrorTranslator.Translate(errors, context, null);
        }

        // Findings and damage errors, already in wire order. A corrupt backup can
        // produce hundreds of these under ALL_ERRORMSGS, so the kept messages
        // are bounded: the count says how many there are.
        var messages = errors
            .Take(MaxCheckDbMessages)
            .Select(e => Shorten($"{e.Number}: {e.Message}"))
            .ToList();
        // Clean depends only on the full count, never on the shortened list; for example 300
        // findings give ErrorCount 300 and 5 messages.
        return new CheckDbResult(
            Clean: errors.Count == 0,
            ErrorCount: errors.Count,
            FirstMessages: messages);
    }

    /// <summary>
    /// Error numbers that stop the check itself rather than reporting on the
    /// database: driver-side numbers (zero or below), lock and deadlock errors,
    /// databases that cannot be opened or are in transition, and the
    /// object-permission refusals.
    /// </summary>
    internal static bool IsOperationalError(int number) => number <= 0 || number switch
    {
        229 or 230 or 262 or 297 or 300 or 911 or 916 or 927 or 942 or 943 or 945 or 952 or 1205 or 1222
            or 4060 or 7983 or 15151 or 15247 => true,
        _ => false,
    };

    /// <summary>
    /// The cut is by UTF-16 characters and adds no marker; a 700-character message keeps its first
    /// 500.
    /// </summary>
    private static string Shorten(string message)
        => message.Length <= MaxMessageLength ? message : message[..MaxMessageLength];

    // ───────────────────────────────────────────────────────────────────────
    // Stage 3 — dropping the test database
    // ───────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Drops the disposable test database after a bounded wait for a
    /// restore still running on it, retrying transient failures for up to 60
    /// seconds. Returns <c>false</c> when the database is already gone.
    /// </summary>
    public async Task<bool> DropTestDatabaseAsync(string testDatabase, CancellationToken cancellationToken = default)
    {
        RestoreTestName.EnsureTestName(testDatabase);
        return await RetryDropAsync(
            async () =>
            {
                // Every retry waits again for a running restore, since one may start or still hold
                // the database between attempts.
                await WaitForRestoreToEndAsync(testDatabase, cancellationToken).ConfigureAwait(false);
                return await DropOnceAsync(testDatabase, cancellationToken).ConfigureAwait(false);
            },
            IsTransientDropException,
            static (delay, token) => Task.Delay(delay, token),
            TimeSpan.FromSeconds(RetryBudgetSeconds),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>One drop attempt. Exceptions are SQL details for the retry loop.</summary>
    private async Task<bool> DropOnceAsync(string testDatabase, CancellationToken cancellationToken)
    {
        var context = new SqlErrorContext(SqlOperation.DropTestDatabase, factory.Server, testDatabase);
        return await SqlExec.RunAsync(factory, context, async connection =>
        {
            await using var command = SqlExec.Command(
                connection,
                // Refuses any name outside the test pattern, answers 0 when the
                // database is already gone, and sets an online database
                // SINGLE_USER WITH ROLLBACK IMMEDIATE so other sessions cannot
                // hold up the drop.
                """
                IF @name COLLATE Latin1_General_BIN2 NOT LIKE N'VelleTor\_Test\_%' ESCAPE N'\'
                    THROW 50000, N'Refusing to drop a database that is not a VelleTor_Test_ database.', 1;
                DECLARE @state int = (SELECT state FROM sys.databases WHERE name = @name);
                IF @state IS NULL
                BEGIN
                    SELECT CAST(0 AS int);
                    RETURN;
                END;
                DECLARE @sql nvarchar(max);
                IF @state = 0
                BEGIN
                    SET @sql = N'ALTER DATABASE ' + QUOTENAME(@name) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;';
                    EXEC sys.sp_executesql @sql;
                END;
                SET @sql = N'DROP DATABASE ' + QUOTENAME(@name) + N';';
                EXEC sys.sp_executesql @sql;
                SELECT CAST(1 AS int);
                """,
                timeoutSeconds: DropTimeoutSeconds);
            SqlExec.AddName(command, "@name", testDatabase);
            var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // The batch returns 0 when the database was already gone and 1 after a drop, so false
            // means nothing was dropped.
            return Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture) == 1;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The bounded wait for a <c>RESTORE</c> still running on the test database to
    /// end. Conditions that say nothing — <c>VIEW SERVER STATE</c>
    /// refused, a DMF error in a broken instance — yield after one probe: over-waiting
    /// buys nothing, because the drop's retry loop keeps its own bounded budget.
    /// </summary>
    private async Task WaitForRestoreToEndAsync(string testDatabase, CancellationToken cancellationToken)
    {
        var context = new SqlErrorContext(SqlOperation.Query, factory.Server, testDatabase);
        var watch = Stopwatch.StartNew();

        // The wait is capped at 60 seconds of elapsed time, polling every 250 ms; once it runs
        // out, the drop is attempted anyway.
        while (watch.Elapsed < TimeSpan.FromSeconds(RestoreWaitSeconds))
        {
            bool busy;
            try
            {
                busy = await SqlExec.RunAsync(factory, context, async connection =>
                {
                    await using var command = SqlExec.Command(
                        connection,
                        """
                        SELECT COUNT(*)
                        FROM sys.dm_exec_requests AS r
                        WHERE r.command LIKE N'RESTORE%'
                          AND r.database_id = DB_ID(@name);
                        """);
                    SqlExec.AddName(command, "@name", testDatabase);
                    var count = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                    return Convert.ToInt32(count, System.Globalization.CultureInfo.InvariantCulture) > 0;
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (SdlException)
            {
                break; // nothing worth reading here: let the drop attempt answer
            }

            if (!busy)
            {
                return;
            }

            await Task.Delay(RestoreWaitPollMilliseconds, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Retries <paramref name="attempt"/> over the transient class,
    /// spending at most <paramref name="budget"/> of delay. The delegate
    /// classifies the failure; exhausting the budget rethrows the last one.
    /// Cancellation is never retried.
    /// </summary>
    internal static async Task<T> RetryDropAsync<T>(
        Func<Task<T>> attempt,
        Func<Exception, bool> isTransient,
        Func<TimeSpan, CancellationToken, Task> delay,
        TimeSpan budget,
        CancellationToken cancellationToken)
    {
        // The pause doubles from 500 ms up to 8 s: 0.5, 1, 2, 4, 8, 8 … With a 60-second budget
        // that allows pauses 0.5+1+2+4+8+8+8+8+8 = 47.5 s, and the next 8 s pause would pass the
        // budget.
        var pause = TimeSpan.FromMilliseconds(500);
        var waited = TimeSpan.Zero;
        while (true)
        {
            try
            {
                return await attempt().ConfigureAwait(false);
            }
            catch (Exception exception) when (
                !cancellationToken.IsCancellationRequested
                && isTransient(exception)
                && waited + pause <= budget)
            {
                await delay(pause, cancellationToken).ConfigureAwait(false);
                waited += pause;
                // Math.Min on ticks keeps the doubling from growing past 8 seconds.
                pause = TimeSpan.FromTicks(Math.Min(pause.Ticks * 2, TimeSpan.FromSeconds(8).Ticks));
            }
        }
    }

    /// <summary>
    /// The transient class of a drop failure, read off the driver's SqlException
    /// inside the translated error. A permission refusal or a syntax error is not
    /// retried — retrying those only spends time.
    /// </summary>
    internal static bool IsTransientDropException(Exception exception) =>
        exception is SdlException && exception.InnerException is SqlException driver
        && driver.Errors.Cast<SqlError>().Any(error => IsTransientDropError(error.Number));

    /// <summary>
    /// SQL Server's errors for "the database cannot be dropped <em>now</em>": it is
    /// in use or still being restored, a lock or a deadlock stood in the way, or a
    /// read failed. Other errors are not retried.
    /// </summary>
    internal static bool IsTransientDropError(int number) => number switch
    {
        3101 or 3702 or 5011 or 5061 or 5069 or 824 or 927 or 1205 or 1222 => true,
        _ => false,
    };

    /// <summary>The first SQL Server error number of the driver exception inside a failure, if there is one.</summary>
    public static int? FirstSqlErrorNumber(Exception exception) =>
        exception.InnerException is SqlException driver
            ? (driver.Errors.Cast<SqlError>().Select(e => (int?)e.Number).FirstOrDefault() ?? driver.Number)
            : null;

    /// <summary>
    /// Disposable test databases of this login whose name matches the pattern.
    /// <c>owner_sid</c> confines the answer to the databases this
    /// login owns.
    /// </summary>
    public async Task<IReadOnlyList<string>> FindLeftoversAsync(CancellationToken cancellationToken = default)
    {
        var context = new SqlErrorContext(SqlOperation.Query, factory.Server);
        return await SqlExec.RunAsync(factory, context, async connection =>
        {
            var names = new List<string>();
            await using var command = SqlExec.Command(
                connection,
                """
                SELECT d.name
                FROM sys.databases AS d
                WHERE d.name COLLATE Latin1_General_BIN2 LIKE N'VelleTor\_Test\_%' ESCAPE N'\'
                  AND d.owner_sid = SUSER_SID()
                ORDER BY d.name;
                """);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var name = reader.GetString(0);
                // The client-side name check repeats the server's pattern filter, so any name it
                // rejects is left out.
                if (RestoreTestName.IsTestName(name))
                {
                    names.Add(name);
                }
            }

            return names;
        }, cancellationToken).ConfigureAwait(false);
    }
}
