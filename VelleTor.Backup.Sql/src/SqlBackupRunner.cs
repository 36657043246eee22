/*
 * Runs SQL Server backups and checksum verifications, estimates how large a backup will be, and
 * turns server progress messages into percentages. BackupAsync first runs the BACKUP command
 * through SqlLongCommand with progress reporting. After that command completes, it looks up the
 * msdb backupset row matching the database name and a description tag unique to the run, and
 * returns that row's LSNs, sizes and dates. The size estimate reads page counts from
 * sys.database_files, converts them to bytes, and adds fixed headroom. The class holds only the
 * injected connection factory and server info, with no mutable state.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using VelleTor.Core.Localization;
using VelleTor.Core;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Runs backups and verifications against SQL Server.
///
/// Progress arrives as PROGRESS_INFORMATION (msg 3211); <see cref="ParsePercent" />
/// keeps that contract testable.
/// </summary>
public sealed partial class SqlBackupRunner
{
    /// <summary>
    /// ParsePercent returns null for any message whose number differs from this one.
    /// </summary>
    internal const int PercentProcessedMessage = 3211;

    /// <summary>
    /// When the same database and description pair appears more than once, TOP (1) with
    /// backup_set_id DESC picks the newest row. Column positions must stay in step with the
    /// ordinals 0 to 12 read in ReadBackupSetAsync.
    /// </summary>
    private const string ReadBackupSetQuery = """
        SELECT TOP (1) bs.backup_set_uuid, bs.type, bs.first_lsn, bs.last_lsn, bs.checkpoint_lsn, bs.database_backup_lsn,
               bs.differential_base_guid, bs.backup_size, bs.compressed_backup_size,
               bs.backup_start_date, bs.backup_finish_date, bs.has_backup_checksums, bs.is_copy_only
        FROM msdb.dbo.backupset AS bs
        WHERE bs.database_name = @db AND bs.description = @desc
        ORDER BY bs.backup_set_id DESC;
        """;

    /// <summary>
    /// Returns a single row. Columns 0 and 1 hold used pages of data files (type 0) and log files
    /// (type 1). Column 2 holds the allocated pages of FILESTREAM containers (type 2). Column 3
    /// counts matching columns, so it is 1 when the DMV exposes modified_extent_page_count and 0
    /// otherwise.
    /// </summary>
    private const string FileSpaceQuery = """
        SELECT
            SUM(CASE WHEN f.type = 0 THEN CAST(FILEPROPERTY(f.name, 'SpaceUsed') AS bigint) ELSE 0 END),
            SUM(CASE WHEN f.type = 1 THEN CAST(FILEPROPERTY(f.name, 'SpaceUsed') AS bigint) ELSE 0 END),
            SUM(CASE WHEN f.type = 2 THEN CAST(f.size AS bigint) ELSE 0 END),
            (SELECT COUNT(*) FROM sys.all_columns AS c
             WHERE c.object_id = OBJECT_ID(N'sys.dm_db_file_space_usage') AND c.name = N'modified_extent_page_count')
        FROM sys.database_files AS f;
        """;

    /// <summary>
    /// Runs only after the column check in FileSpaceQuery has found the column. It totals modified
    /// extent pages across all files.
    /// </summary>
    private const string ModifiedExtentsQuery =
        "SELECT SUM(CAST(modified_extent_page_count AS bigint)) FROM sys.dm_db_file_space_usage;";

    /// <summary>
    /// SQL Server's fixed page size, used to turn every page count into bytes.
    /// </summary>
    private const long PageSize = 8192L;

    private readonly SqlConnectionFactory _factory;
    private readonly ServerInfo _server;

    public SqlBackupRunner(SqlConnectionFactory factory, ServerInfo server)
    {
        _factory = factory;
        _server = server;
    }

    /// <summary>
    /// Backs up <paramref name="request.DatabaseName" /> to the server-side
    /// <paramref name="request.ServerSidePath" />. COPY_ONLY applies to full
    /// backups only; other kinds are rejected.
    /// </summary>
    public async Task<BackupRunResult> BackupAsync(BackupRequest request,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.DatabaseName);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ServerSidePath);

        // Differential and log requests with CopyOnly fail here, before any connection is opened.
        if (request.CopyOnly && request.Kind != BackupKind.Full)
        {
            throw new ArgumentException("COPY_ONLY is only used for full backups.", nameof(request));
        }

        var notes = new List<LocalizedMessage>();
        // If compression was requested but is not applied, the run still goes ahead. The result
        // then carries a SQL-2011 note naming the server edition.
        var compression = BackupCommands.ChooseCompression(request.UseCompression, _server.SupportsBackupCompression);
        if (request.UseCompression && compression != CompressionOption.On)
        {
            notes.Add(new LocalizedMessage("SQL-2011", _server.Edition));
        }

        // The description is derived from RunId, which is what later lets ReadBackupSetAsync find
        // this run's row instead of another backup of the same database.
        var name = BackupTag.Name(request.Kind);
        var description = BackupTag.Description(request.RunId, request.Kind);

        // The description tag is how the msdb row is found after the fact.
        var context = new SqlErrorContext(SqlOperation.Backup, _factory.Server, request.DatabaseName, request.ServerSidePath);
        await ExecuteLongAsync(
            BackupCommands.Backup(request.Kind, compression, request.CopyOnly),
            context, progress,
            command =>
            {
                SqlExec.AddName(command, "@db", request.DatabaseName);
                SqlExec.AddText(command, "@path", request.ServerSidePath, 1024);
                SqlExec.AddName(command, "@name", name);
                SqlExec.AddText(command, "@desc", description, 255);
            },
            cancellationToken).ConfigureAwait(false);

        // This lookup has to follow the completed backup, because the msdb row only exists
        // afterwards. If no row is found, this throws, so BackupAsync fails even though the backup
        // itself finished.
        var backupSet = await ReadBackupSetAsync(request.DatabaseName, description, cancellationToken)
            .ConfigureAwait(false);

        // The flag reports whether compression was actually used, not whether it was requested.
        return new BackupRunResult(backupSet, compression == CompressionOption.On, notes);
    }

    /// <summary>
    /// RESTORE VERIFYONLY ... WITH CHECKSUM.
    /// </summary>
    public Task VerifyAsync(string serverSidePath, string? databaseName = null,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverSidePath);

        // databaseName is optional and only feeds the error context.
        var context = new SqlErrorContext(SqlOperation.Verify, _factory.Server, databaseName, serverSidePath);

        // STATS = 10 makes the server send a progress message roughly every 10 percent, and those
        // messages drive the progress callback.
        return ExecuteLongAsync(
            "RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM, STATS = 10;",
            context, progress,
            command => SqlExec.AddText(command, "@path", serverSidePath, 1024),
            cancellationToken);
    }

    /// <summary>
    /// Upper estimate of the bytes a backup of the chosen kind will write: used
    /// data pages plus FILESTREAM allocations and the used log, with headroom
    /// for the media header.
    /// </summary>
    /// <remarks>
    /// A differential estimate counts the modified extent pages over all files
    /// where the server exposes <c>modified_extent_page_count</c>; without it
    /// (or when it cannot be read), the full size remains the fallback.
    /// </remarks>
    public async Task<long> EstimateBackupSizeAsync(string databaseName, BackupKind kind,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseName);

        var context = new SqlErrorContext(SqlOperation.Query, _factory.Server, databaseName);
        // WithHeadroom is applied to every kind, so log and differential estimates get the same
        // padding as full ones.
        return WithHeadroom(await SqlExec.RunAsync(_factory, context, async connection =>
        {
            long dataPages;
            long logPages;
            long fileStreamPages;
            bool hasModifiedExtents;
            using (var command = SqlExec.Command(connection, FileSpaceQuery, SqlExec.MetadataTimeoutSeconds))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                // The result of ReadAsync is ignored because an aggregate query without GROUP BY
                // always returns one row.
                await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                dataPages = SqlExec.GetInt64OrZero(reader, 0);
                logPages = SqlExec.GetInt64OrZero(reader, 1);
                fileStreamPages = SqlExec.GetInt64OrZero(reader, 2);
                hasModifiedExtents = SqlExec.GetInt64OrZero(reader, 3) > 0;
            }

            // Example with 1,000 data pages, 0 FILESTREAM pages and 200 log pages: log = 1,638,400
            // bytes, and full = 8,192,000 + 1,638,400 = 9,830,400 bytes.
            var log = logPages * PageSize;
            var full = (dataPages + fileStreamPages) * PageSize + log;

            switch (kind)
            {
                case BackupKind.Log:
                    return log;
                // Without the modified_extent_page_count column, a differential falls through to
                // default and is estimated as full. If the column exists but cannot be read,
                // modified is null and full is used too. Example with 100 modified pages and the
                // log above: 819,200 + 1,638,400 = 2,457,600 bytes.
                case BackupKind.Differential when hasModifiedExtents:
                    var modified = await TryReadModifiedPagesAsync(connection, cancellationToken).ConfigureAwait(false);
                    return modified is null
                        ? full
                        : modified.Value * PageSize + fileStreamPages * PageSize + log;
                default:
                    return full;
            }
        }, cancellationToken, databaseName).ConfigureAwait(false));
    }

    /// <summary>
    /// Integer division truncates, and zero bytes still yields 16 MiB. Example: 9,830,400 becomes
    /// 9,830,400 + 983,040 + 16,777,216 = 27,590,656.
    /// </summary>
    internal static long WithHeadroom(long bytes)
        => bytes + bytes / 10 + (16L << 20); // 10 % + 16 MiB of header and metadata

    /// <summary>Translates a PROGRESS_INFORMATION message into a percentage, or
    /// null when the message is not one (or carries no number).</summary>
    internal static int? ParsePercent(int number, string message)
    {
        if (number != PercentProcessedMessage)
        {
            return null;
        }

        // The first number in the message is the percentage.
        var match = PercentPattern().Match(message);
        // The regex takes the first run of one to three digits, so "10 percent processed." gives
        // 10. A longer number such as 1234 matches as 123 and is then clamped to 100.
        return match.Success && int.TryParse(match.Groups["p"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent)
            ? Math.Clamp(percent, 0, 100)
            : null;
    }

    /// <summary>
    /// Both backup and verify go through this single wrapper, so they share timeout and progress
    /// handling in SqlLongCommand.
    /// </summary>
    private async Task ExecuteLongAsync(string commandText, SqlErrorContext context, IProgress<int>? progress,
        Action<SqlCommand> addParameters, CancellationToken cancellationToken)
        => await SqlLongCommand.RunAsync(_factory, commandText, context, progress, addParameters, cancellationToken, false).ConfigureAwait(false);

    /// <summary>
    /// The only reliable way to tie msdb bookkeeping to a specific run:
    /// database name + description carrying the run identity.
    /// </summary>
    private async Task<BackupSetInfo> ReadBackupSetAsync(string databaseName, string description,
        CancellationToken cancellationToken)
    {
        var context = new SqlErrorContext(SqlOperation.Query, _factory.Server, databaseName);
        BackupSetInfo? backupSet;
        try
        {
            backupSet = await SqlExec.RunAsync<BackupSetInfo>(_factory, context, async connection =>
            {
                using var command = SqlExec.Command(connection, ReadBackupSetQuery, SqlExec.MetadataTimeoutSeconds);
                SqlExec.AddName(command, "@db", databaseName);
                SqlExec.AddText(command, "@desc", description, 255);

                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                // Having no row is not an error inside the query. It becomes null here and is
                // turned into SQL-1114 at the return below.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }

                // A missing type falls back to Full and null LSNs become 0. A null compressed size
                // falls back to backup_size, then to 0. The two dates are read without null
                // handling.
                return new BackupSetInfo(
                    databaseName,
                    reader.GetGuid(0),
                    BackupTag.FromMsdbType(SqlExec.GetStringOrNull(reader, 1)) ?? BackupKind.Full,
                    SqlExec.GetDecimalOrNull(reader, 2) ?? 0m,
                    SqlExec.GetDecimalOrNull(reader, 3) ?? 0m,
                    SqlExec.GetDecimalOrNull(reader, 4) ?? 0m,
                    SqlExec.GetDecimalOrNull(reader, 5) ?? 0m,
                    SqlExec.GetGuidOrNull(reader, 6),
                    (long)(SqlExec.GetDecimalOrNull(reader, 7) ?? 0m),
                    (long)(SqlExec.GetDecimalOrNull(reader, 8) ?? (SqlExec.GetDecimalOrNull(reader, 7) ?? 0m)),
                    reader.GetDateTime(9),
                    reader.GetDateTime(10),
                    SqlExec.GetBoolOrFalse(reader, 11),
                    SqlExec.GetBoolOrFalse(reader, 12));
            }, cancellationToken, null).ConfigureAwait(false);
        }
        catch (SdlException ex) when (ex.UserMessage.Code == "SQL-1108")
        {
            // A SQL-1108 failure of the lookup is re-raised as SQL-1114, keeping the original as
            // the inner exception. This way callers see the same code as when the row is missing.
            throw new SdlException(
                new LocalizedMessage("SQL-1114", databaseName),
                ex.Message,
                ex);
        }

        return backupSet ?? throw new SdlException(
            new LocalizedMessage("SQL-1114", databaseName),
            $"Backup of '{databaseName}' finished but no msdb.dbo.backupset row has description '{description}'.");
    }

    private static async Task<long?> TryReadModifiedPagesAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            using var command = SqlExec.Command(connection, ModifiedExtentsQuery, SqlExec.MetadataTimeoutSeconds);
            var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // Null or DBNull gives null, and the caller then falls back to the full estimate.
            return scalar is null or DBNull ? null : Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
        }
        catch (SqlException) when (!cancellationToken.IsCancellationRequested)
        {
            // The when filter lets errors caused by cancellation propagate instead of being
            // swallowed as a fallback.
            return null;   // no VIEW SERVER STATE; the fallback estimate remains
        }
    }

    /// <summary>
    /// The named group p holds the digits that ParsePercent parses.
    /// </summary>
    [GeneratedRegex("(?<p>\\d{1,3})", RegexOptions.CultureInvariant)]
    private static partial Regex PercentPattern();
}
