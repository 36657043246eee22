/*
 * Queues e-mail notifications in a SQLite outbox table and delivers them with retries. SendAsync
 * stores a redacted copy and then flushes. FlushAsync loads due rows, sends each through the
 * transport, deletes it on success and otherwise reschedules it with a capped exponential backoff,
 * dropping rows older than two days. SendNowAsync skips the table and makes a single attempt. A
 * one-slot semaphore keeps flushes from overlapping, and every database operation opens its own
 * connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using MimeKit;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Core.Notifications;

public sealed partial class OutboxNotifier : INotifier, IDisposable
{
    /// <summary>After this long failing, an e-mail is given up on so that a permanently broken SMTP
    /// configuration cannot grow the store forever.</summary>
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromDays(2);

    private readonly string _connectionString;
    private readonly NotificationOptions _options;
    private readonly IMailTransport _transport;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;
    /// <summary>
    /// Single-slot gate acquired with a zero timeout in FlushAsync, so at most one flush runs in
    /// this instance at a time.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1, 1);

    public OutboxNotifier(string databasePath, NotificationOptions options, IMailTransport transport,
        TimeProvider clock, ILogger logger)
    {
        // ReadWriteCreate creates the database file if it is missing. With pooling off, each
        // OpenAsync opens and closes a real SQLite connection.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString();
        _options = options;
        _transport = transport;
        _clock = clock;
        _logger = logger;
        // Runs synchronously so the outbox table exists before any send, flush or count can query
        // it.
        Initialize();
    }

    /// <summary>
    /// Only the semaphore needs disposing, because connections live only for the duration of each
    /// call.
    /// </summary>
    public void Dispose() => _sending.Dispose();

    public async Task SendAsync(Notification notification, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notification);
        // While notifications are disabled, nothing is stored, so the notification is lost rather
        // than delayed.
        if (!_options.Enabled)
        {
            return;
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (var command = connection.CreateCommand())
        {
            // Zero attempts and next_attempt_utc equal to the creation time make the row due on
            // the very next flush.
            command.CommandText = """
                INSERT INTO outbox (created_utc, kind, subject, text_body, html_body, attempts, next_attempt_utc)
                VALUES ($now, $kind, $subject, $text, $html, 0, $now)
                """;
            // Times are stored as UTC ticks so that DueAsync can compare them directly with
            // now.UtcTicks.
            command.Parameters.AddWithValue("$now", _clock.GetUtcNow().UtcTicks);
            command.Parameters.AddWithValue("$kind", notification.Kind.ToString());
            // Redaction happens before the text reaches disk, so both the stored row and the mail
            // later built from it carry the redacted text.
            command.Parameters.AddWithValue("$subject", SecretRedactor.Redact(notification.Subject));
            command.Parameters.AddWithValue("$text", SecretRedactor.Redact(notification.TextBody));
            command.Parameters.AddWithValue("$html", SecretRedactor.Redact(notification.HtmlBody));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // If another flush is already running, this call returns at once and the new row waits for
        // a later flush.
        await FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes a single attempt with no storage and no retry. Transport failures surface as an
    /// SdlException carrying the redacted message, while cancellation propagates unchanged.
    /// </summary>
    public async Task SendNowAsync(Notification notification, CancellationToken cancellationToken)
    {
        try
        {
            await _transport.SendAsync(ToMime(notification), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var detail = SecretRedactor.Redact(ex.Message);
            throw new SdlException(new LocalizedMessage("CORE-2009", detail), $"SMTP delivery failed: {detail}", ex);
        }
    }

    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        // One flusher at a time; a flush that finds another one running returns immediately.
        if (!_options.Enabled || !await _sending.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            // Captured once and used for the due query, the two-day age test and the backoff base
            // of every row in this pass.
            var now = _clock.GetUtcNow();
            // All due rows are read into memory first, so the reader's connection is closed before
            // the per-row deletes and updates open their own.
            var due = await DueAsync(now, cancellationToken).ConfigureAwait(false);

            foreach (var (id, created, attempts, notification) in due)
            {
                try
                {
                    await _transport.SendAsync(ToMime(notification), cancellationToken).ConfigureAwait(false);
                    // The row is removed only after the transport reports success.
                    await ExecuteAsync("DELETE FROM outbox WHERE id = $id", cancellationToken,
                        ("$id", id)).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    var error = SecretRedactor.Redact(ex.Message);
                    LogDeliveryFailed(_logger, notification.Kind.ToString(), attempts + 1, error);

                    // The cut-off uses the row's age, not its attempt count. A row created 49
                    // hours ago is deleted on its next failure, whatever the backoff.
                    if (now - created > GiveUpAfter)
                    {
                        LogGivingUp(_logger, notification.Subject);
                        await ExecuteAsync("DELETE FROM outbox WHERE id = $id", cancellationToken,
                            ("$id", id)).ConfigureAwait(false);
                        continue;
                    }

                    // attempts is the count before this failure, so delays run 1, 2, 4, 8, 16 and
                    // 32 minutes. At attempts = 6, 2^6 = 64 is capped to 60, and retries are
                    // hourly from then on.
                    var backoff = TimeSpan.FromMinutes(Math.Min(60, Math.Pow(2, attempts)));
                    await ExecuteAsync(
                        "UPDATE outbox SET attempts = attempts + 1, next_attempt_utc = $next, last_error = $error WHERE id = $id",
                        cancellationToken,
                        ("$next", (now + backoff).UtcTicks),
                        ("$error", error),
                        ("$id", id)).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Releasing in finally keeps a cancelled or throwing flush from blocking every later
            // flush.
            _sending.Release();
        }
    }

    public async Task<int> PendingCountAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM outbox";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Counts every stored row, including ones whose next attempt is still in the future.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    private MimeMessage ToMime(Notification notification)
    {
        var message = new MimeMessage();
        // An unparsable sender or recipient address throws here, inside the transport try blocks.
        // The outbox then retries it like a delivery failure, and SendNowAsync wraps it in an
        // SdlException.
        message.From.Add(MailboxAddress.Parse(_options.Smtp.From));
        foreach (var recipient in _options.Recipients)
        {
            message.To.Add(MailboxAddress.Parse(recipient));
        }

        message.Subject = notification.Subject;
        var builder = new BodyBuilder { TextBody = notification.TextBody, HtmlBody = notification.HtmlBody };
        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>Parses an outbox kind back into its contract value. An unreadable kind falls back to
    /// failure, which is the only kind safe to deliver late.</summary>
    internal static NotificationKind ParseKind(string text)
        => Enum.TryParse<NotificationKind>(text, ignoreCase: false, out var kind) && Enum.IsDefined(kind)
            ? kind
            : NotificationKind.Failure;

    private async Task<List<(long Id, DateTimeOffset Created, int Attempts, Notification Notification)>> DueAsync(
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, created_utc, attempts, kind, subject, text_body, html_body
            FROM outbox WHERE next_attempt_utc <= $now ORDER BY id
            """;
        command.Parameters.AddWithValue("$now", now.UtcTicks);

        var due = new List<(long Id, DateTimeOffset Created, int Attempts, Notification Notification)>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var notification = new Notification(
                ParseKind(reader.GetString(3)),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6));
            // Ticks are read back with a zero offset, matching the UtcTicks written on insert.
            due.Add((reader.GetInt64(0), new DateTimeOffset(reader.GetInt64(1), TimeSpan.Zero),
                reader.GetInt32(2), notification));
        }

        return due;
    }

    /// <summary>
    /// Each statement gets its own connection, so a failed delete or update does not affect other
    /// rows in the loop.
    /// </summary>
    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken,
        params (string Name, object Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private void Initialize()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // WAL mode is a persistent property of the database file, and CREATE TABLE IF NOT EXISTS
        // makes repeated construction harmless.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS outbox (
                id                INTEGER PRIMARY KEY AUTOINCREMENT,
                created_utc       INTEGER NOT NULL,
                kind              TEXT    NOT NULL,
                subject           TEXT    NOT NULL,
                text_body         TEXT    NOT NULL,
                html_body         TEXT    NOT NULL,
                attempts          INTEGER NOT NULL,
                next_attempt_utc  INTEGER NOT NULL,
                last_error        TEXT
            );
            """;
        command.ExecuteNonQuery();
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var pragma = connection.CreateCommand();
        // The timeout is set per connection, so each one waits up to 5 seconds on a locked
        // database before failing.
        pragma.CommandText = "PRAGMA busy_timeout = 5000;";
        await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// The logged attempt number is attempts + 1, the count including the failure being reported.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "E-mail ({Kind}) delivery attempt {Attempt} failed: {Error}")]
    private static partial void LogDeliveryFailed(ILogger logger, string kind, int attempt, string error);

    [LoggerMessage(Level = LogLevel.Error, Message = "Giving up on e-mail '{Subject}' after two days of failed delivery")]
    private static partial void LogGivingUp(ILogger logger, string subject);
}
