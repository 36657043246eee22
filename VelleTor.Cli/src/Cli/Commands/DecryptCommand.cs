/*
 * Builds the "decrypt" command, which reads an SDLB package header, shows it, finds a master key
 * and then either verifies the package or decrypts it to a file. The key comes from --key, then
 * from the stored vault key, then from an interactive prompt. Decryption writes to a ".partial"
 * sibling, flushes it to disk and moves it onto the target; the partial file is deleted if
 * anything fails before the move. Both verify and decrypt go through WithProgressAsync, which
 * wraps a fresh read stream in CountingReadStream so that the bytes read drive a progress bar.
 */
using System.CommandLine;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using VelleTor.Backup.Packaging;
using VelleTor.Backup.Targets;
using VelleTor.Core;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;
using Spectre.Console;

namespace VelleTor.Cli.Commands;

internal static partial class DecryptCommand
{
    /// <summary>
    /// Number of recovery-key prompts allowed before ResolveKeyAsync gives up with outcome 1.
    /// </summary>
    private const int MaxPromptAttempts = 3;
    /// <summary>
    /// 1 MiB buffer, used for reading the package and for writing the partial output.
    /// </summary>
    private const int FileBufferSize = 1024 * 1024;

    public static Command Create(CliSession session)
    {
        var file = new Argument<string>("file") { Description = session.T("CLI-0011") };
        var key = new Option<string>("--key") { Description = session.T("CLI-0012") };
        var output = new Option<string>("--out") { Description = session.T("CLI-0013") };
        var overwrite = new Option<bool>("--overwrite") { Description = session.T("CLI-0014") };
        var verifyOnly = new Option<bool>("--verify-only") { Description = session.T("CLI-0015") };

        var command = new Command("decrypt", session.T("CLI-0010"));
        command.Add(file);
        command.Add(key);
        command.Add(output);
        command.Add(overwrite);
        command.Add(verifyOnly);
        // The file argument is asserted non-null here, while the options stay nullable; RunAsync
        // receives the token that session.ExecuteAsync hands to its delegate.
        command.SetAction((parse, ct) => session.ExecuteAsync("decrypt", token => RunAsync(
            session,
            parse.GetValue(file)!,
            parse.GetValue(key),
            parse.GetValue(output),
            parse.GetValue(overwrite),
            parse.GetValue(verifyOnly),
            token), ct));
        return command;
    }

    private static async Task<int> RunAsync(
        CliSession session,
        string file,
        string? keyText,
        string? output,
        bool overwrite,
        bool verifyOnly,
        CancellationToken ct)
    {
        // The key text is registered with SecretRedactor before the file check, the header read
        // and key parsing, any of which can report or fail.
        if (!string.IsNullOrEmpty(keyText))
        {
            SecretRedactor.Register(keyText);
        }

        string source = Path.GetFullPath(file);
        if (!File.Exists(source))
        {
            session.Error(session.T("CLI-1002", source));
            return ExitCodes.Error;
        }

        SdlbHeader header;
        // The header is read on its own stream, which is closed here, so the later verify or
        // decrypt pass opens the file again and reads from the start.
        await using (Stream probe = OpenRead(source))
        {
            header = await SdlbReader.ReadHeaderAsync(probe, ct).ConfigureAwait(false);
        }

        RenderHeader(session, header);

        var (key, keyOutcome) = await ResolveKeyAsync(session, header, keyText, ct).ConfigureAwait(false);
        // A null key means resolution failed: the outcome is 2 when the console is not
        // interactive, or 1 after every prompt attempt failed.
        if (key is null)
        {
            return keyOutcome;
        }

        using (key)
        {
            // Keys from --key are not compared inside ResolveKeyAsync, so this is where a
            // mismatched command-line key is rejected; stored and prompted keys have already
            // matched.
            if (!string.Equals(key.KeyId, header.KeyId, StringComparison.Ordinal))
            {
                session.Error(session.Format(new LocalizedMessage("PKG-1005", header.KeyId, key.KeyId)));
                return ExitCodes.Error;
            }

            // Verify-only reads the whole package but writes nothing, so --out and --overwrite are
            // ignored.
            if (verifyOnly)
            {
                LogVerifying(session.Logger, source);
                SdlbReadResult verified = await WithProgressAsync(session, "CLI-2011", source,
                    (stream, token) => SdlbReader.VerifyAsync(stream, key, token), ct).ConfigureAwait(false);
                session.Success(session.T("CLI-2014", session.FormatSize(verified.OriginalLength), verified.OriginalSha256));
                return ExitCodes.Ok;
            }

            string target = Path.GetFullPath(string.IsNullOrWhiteSpace(output)
                ? DefaultOutput(source, header)
                : output);

            // With --overwrite set, an existing target is left alone here and replaced by
            // File.Move below.
            if (!overwrite && File.Exists(target))
            {
                session.Error(session.Format(new LocalizedMessage("PKG-1013", target)));
                return ExitCodes.Error;
            }

            LogDecrypting(session.Logger, source, target);

            SdlbReadResult result;
            // For example, target "Sales.bak" is written as "Sales.bak.partial"; FileMode.Create
            // truncates any partial file left from an earlier run.
            string partial = target + ".partial";
            bool moved = false;
            try
            {
                result = await WithProgressAsync(session, "CLI-2010", source, async (stream, token) =>
                {
                    await using var destination = new FileStream(
                        partial,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        FileBufferSize,
                        FileOptions.Asynchronous);

                    SdlbReadResult written = await SdlbReader
                        .DecryptAsync(stream, destination, key, token)
                        .ConfigureAwait(false);
                    // Flushed to disk before the stream is disposed and renamed, so the moved
                    // file's data is not left only in OS buffers.
                    destination.Flush(flushToDisk: true);
                    return written;
                }, ct).ConfigureAwait(false);

                // If the target appeared after the earlier check and overwrite is false, Move
                // throws and the finally block removes the partial file.
                File.Move(partial, target, overwrite);
                moved = true;
            }
            finally
            {
                // Runs on cancellation, decrypt failure or move failure; the exception still
                // propagates after the partial file is removed.
                if (!moved)
                {
                    TryDelete(partial);
                }
            }

            session.Success(session.T("CLI-2012", session.FormatSize(result.OriginalLength), target));
            session.Line(session.T("CLI-2013", result.OriginalSha256));
            LogDecrypted(session.Logger, target, result.OriginalLength, result.OriginalSha256);
            return ExitCodes.Ok;
        }
    }

    private static void RenderHeader(CliSession session, SdlbHeader header)
    {
        var grid = new Grid().AddColumn(new GridColumn().NoWrap()).AddColumn();
        // AssumeUniversal treats a timestamp without an offset as UTC; text that does not parse is
        // shown unchanged.
        string created = DateTimeOffset.TryParse(
            header.Metadata.CreatedUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out DateTimeOffset at)
            ? session.FormatTime(at)
            : header.Metadata.CreatedUtc;

        Row(session, grid, "CLI-2001", header.Metadata.Database);
        Row(session, grid, "CLI-2002", header.Metadata.BackupType);
        Row(session, grid, "CLI-2003", header.Metadata.Server);
        Row(session, grid, "CLI-2004", created);
        Row(session, grid, "CLI-2006", header.Metadata.OriginalFileName);
        Row(session, grid, "CLI-2005", header.KeyId);
        session.Console.Write(grid);
    }

    /// <summary>
    /// Blank values produce no row. The label and the value are both escaped so that brackets in
    /// metadata are not read as Spectre markup.
    /// </summary>
    private static void Row(CliSession session, Grid grid, string labelCode, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            grid.AddRow("[grey]" + CliSession.Escape(session.T(labelCode)) + "[/]", CliSession.Escape(value));
        }
    }

    private static async Task<(MasterKey? Key, int Outcome)> ResolveKeyAsync(
        CliSession session,
        SdlbHeader header,
        string? keyText,
        CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(keyText))
        {
            // No KeyId check and no exception handling here, unlike the prompt loop; RunAsync does
            // the comparison, and a parse error leaves RunAsync.
            return (MasterKey.FromRecoveryKey(keyText), 0);
        }

        MasterKey? stored = TryLoadStoredKey(session);
        if (stored is not null)
        {
            if (string.Equals(stored.KeyId, header.KeyId, StringComparison.Ordinal))
            {
                return (stored, 0);
            }

            // A stored key for a different package is disposed, and resolution falls through to
            // prompting.
            stored.Dispose();
            session.Warn(session.T("CLI-2016"));
        }

        if (!session.Console.Profile.Capabilities.Interactive)
        {
            session.Error(session.T("CLI-1003"));
            return (null, 2);
        }

        for (int attempt = 0; attempt < MaxPromptAttempts; attempt++)
        {
            string entered = await new TextPrompt<string>(CliSession.Escape(session.T("CLI-2015")))
                .Secret()
                .ShowAsync(session.Console, ct)
                .ConfigureAwait(false);
            // Each entered value is registered as a secret before parsing, including values that
            // later fail.
            SecretRedactor.Register(entered);

            try
            {
                MasterKey candidate = MasterKey.FromRecoveryKey(entered);
                if (string.Equals(candidate.KeyId, header.KeyId, StringComparison.Ordinal))
                {
                    return (candidate, 0);
                }

                session.Error(session.Format(new LocalizedMessage(
                    "PKG-1005",
                    header.KeyId,
                    candidate.KeyId)));
                // A rejected candidate is disposed before the next attempt; a parse error also
                // uses up one attempt.
                candidate.Dispose();
            }
            catch (SdlException ex)
            {
                session.Error(session.Format(ex.UserMessage));
            }
        }

        return (null, 1);
    }

    /// <summary>
    /// Reads "backup.masterKey" from the machine-scoped secrets file. Vault, IO and access errors
    /// are logged by exception type name only and treated as no stored key; other exceptions
    /// propagate.
    /// </summary>
    private static MasterKey? TryLoadStoredKey(CliSession session)
    {
        try
        {
            var vault = new SecretVault(session.Paths.SecretsFile, DataProtectionScope.LocalMachine);
            return vault.TryGet("backup.masterKey", out Secret secret) ? MasterKey.FromBase64(secret) : null;
        }
        catch (Exception ex) when (ex is SdlException or IOException or UnauthorizedAccessException)
        {
            LogVaultUnavailable(session.Logger, ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Prefers the original file name from the header, in the package's directory. For example,
    /// source "C:\b\x.sdlb" with OriginalFileName "/var/opt/Sales.bak" gives "C:\b\Sales.bak". When
    /// the name is empty, ".", "..", or contains invalid characters, the result is "C:\b\x.bak".
    /// </summary>
    internal static string DefaultOutput(string source, SdlbHeader header)
    {
        string directory = Path.GetDirectoryName(source) ?? ".";
        string? name = header.Metadata.OriginalFileName?.Trim();
        if (!string.IsNullOrEmpty(name))
        {
            // Forward slashes become backslashes so that Path.GetFileName drops any directory part
            // where backslash is a separator.
            name = Path.GetFileName(name.Replace('/', '\\'));
            if (name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                return Path.Combine(directory, name);
            }
        }

        return Path.ChangeExtension(source, ".bak");
    }

    private static async Task<T> WithProgressAsync<T>(
        CliSession session,
        string labelCode,
        string path,
        Func<Stream, CancellationToken, Task<T>> work,
        CancellationToken ct)
    {
        await using FileStream file = OpenRead(path);
        // Clamped to 1 so that an empty file still gives the progress task a positive maximum.
        long length = Math.Max(1, file.Length);
        T result = default!;

        await session.Console.Progress().AutoClear(false).Columns(
                new TaskDescriptionColumn(),
                new ProgressBarColumn(),
                new PercentageColumn(),
                new RemainingTimeColumn())
            .StartAsync(async context =>
            {
                ProgressTask task = context.AddTask(CliSession.Escape(session.T(labelCode)), maxValue: length);
                // CountingReadStream does not override Dispose, so disposing it leaves the file
                // open; the outer await using closes the file.
                await using var counted = new CountingReadStream(file, read => task.Increment(read));
                result = await work(counted, ct).ConfigureAwait(false);
                // Forces the bar to 100% even when the work did not read up to the file length.
                task.Value = task.MaxValue;
            })
            .ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// FileShare.Read lets other readers open the package while it is being read; SequentialScan
    /// matches the single forward pass.
    /// </summary>
    private static FileStream OpenRead(string path) => new(
        path,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read,
        FileBufferSize,
        FileOptions.SequentialScan | FileOptions.Asynchronous);

    /// <summary>
    /// Cleanup errors are swallowed so that a failed delete does not replace the exception already
    /// leaving RunAsync.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Decrypting {Source} to {Target}")]
    private static partial void LogDecrypting(Microsoft.Extensions.Logging.ILogger logger, string source, string target);

    [LoggerMessage(Level = LogLevel.Information, Message = "Decrypted {Target}: {Length} bytes, SHA-256 {Sha256}")]
    private static partial void LogDecrypted(Microsoft.Extensions.Logging.ILogger logger, string target, long length, string sha256);

    [LoggerMessage(Level = LogLevel.Information, Message = "Verifying {Source}")]
    private static partial void LogVerifying(Microsoft.Extensions.Logging.ILogger logger, string source);

    [LoggerMessage(Level = LogLevel.Information, Message = "Stored master key is not available ({Reason}); asking for the recovery key")]
    private static partial void LogVaultUnavailable(Microsoft.Extensions.Logging.ILogger logger, string reason);
}

/// <summary>
/// Counts the bytes read through the inner stream so a Spectre progress task can show
/// how much of the file has been read.
/// </summary>
internal sealed class CountingReadStream(Stream inner, Action<long> onRead) : Stream
{
    /// <summary>
    /// Read-only and forward-only: Length, Position, Seek, SetLength and Write all throw
    /// NotSupportedException.
    /// </summary>
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Report(inner.Read(buffer, offset, count));

    public override int Read(Span<byte> buffer) => Report(inner.Read(buffer));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        return Report(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The array overload goes through the Memory overload, so each asynchronous read is counted
    /// exactly once.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// A no-op, because nothing is ever written through this stream.
    /// </summary>
    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <summary>
    /// Only positive counts reach the callback, so the end-of-stream read of 0 is not reported. For
    /// example, reads returning 1048576, 524288 and 0 add 1572864 to the task.
    /// </summary>
    private int Report(int read)
    {
        if (read > 0)
        {
            onRead(read);
        }

        return read;
    }
}
