/*
 * Provides two kinds of backup target: a folder on the file system and an FTP/FTPS connector whose
 * sessions do the remote file work. Every file-system operation goes through RunAsync. RunAsync
 * runs the work inside the access context and turns unexpected exceptions into TargetException
 * through FileSystemErrors.Map. Uploads and text writes go to a ".partial" sibling, are flushed to
 * the device, and are then moved over the final name; on failure the partial file is deleted, and
 * CleanupIncompleteAsync removes old leftovers. The FTP connector builds a fresh client on each
 * ConnectAsync and checks the server certificate in a callback; that callback records a rejected
 * thumbprint, which Map later reads to build its message. FtpSession wraps one connected client
 * and raises IOException whenever the server reports a non-success status.
 */
namespace VelleTor.Backup.Targets;

using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using Renci.SshNet.Common;
using VelleTor.Core.Localization;
using System.Globalization;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>A folder of the file system or a mapped UNC share.</summary>
public sealed class FileSystemTarget : IBackupTarget, IAsyncDisposable
{
    /// <summary>
    /// One MiB (1,048,576 bytes), used as the buffer size for both file streams and for the copy
    /// itself.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    private readonly string _root;
    private readonly IFileAccessContext _context;
    private readonly TimeProvider _time;

    /// <summary>
    /// The id and root must not be blank, and the root is trimmed. The context is owned by this
    /// target and is disposed in DisposeAsync. The clock is only used to compute the cleanup
    /// threshold.
    /// </summary>
    internal FileSystemTarget(string id, TargetType type, string root, IFileAccessContext context, TimeProvider? time = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Id = id;
        Type = type;
        _root = root.Trim();
        _context = context;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Creates a target that writes as the service account.</summary>
    public static FileSystemTarget CreateLocal(string id, string folder, TimeProvider? time = null) =>
        new(id, TargetType.Local, folder, new ServiceAccountContext(), time);

    /// <inheritdoc/>
    public string Id { get; }

    /// <inheritdoc/>
    public TargetType Type { get; }

    /// <inheritdoc/>
    public string Location => _root;

    /// <inheritdoc/>
    public async Task<RemoteFile> UploadAsync(string localFile, string remoteName, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localFile);
        TargetFiles.ValidateRemoteName(remoteName);
        // The source is opened before RunAsync, so an error opening the local file reaches the
        // caller as-is and is not mapped to a TargetException.
        await using FileStream source = new(localFile, FileMode.Open, FileAccess.Read,
            FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The source length is captured once and used twice: to preallocate the destination and to
        // check the size after the move.
        long expected = source.Length;
        return await RunAsync(async () =>
        {
            // Creating an existing folder does nothing, so this also covers a root that was
            // removed after an earlier run.
            Directory.CreateDirectory(_root);
            string final = PathOf(remoteName);
            // For example, remoteName "a.bak" is written as "a.bak.partial" in the root, so
            // readers never see a half-written file under the final name.
            string partial = final + ".partial";
            // This flag is set only after the move succeeds, which lets the finally block tell
            // success from any earlier exit, including cancellation.
            bool completed = false;
            try
            {
                // FileMode.Create truncates a partial file left by an earlier attempt.
                // FileShare.None keeps other writers out while copying.
                await using (FileStream destination = new(partial, FileMode.Create, FileAccess.Write,
                    FileShare.None, BufferSize, FileOptions.Asynchronous))
                {
                    // A preallocated file with too few free sectors fails at once instead of midway.
                    destination.SetLength(expected);
                    await source.CopyToAsync(destination, BufferSize, cancellationToken).ConfigureAwait(false);
                    // The file is cut back to the bytes actually written, so a short copy shows
                    // up in the size check below.
                    destination.SetLength(destination.Position);
                    await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // FlushAsync pushes the stream buffer, and Flush(true) then asks the OS to
                    // write through to the device before the rename makes the file visible.
                    destination.Flush(flushToDisk: true);
                }
                // With overwrite, an existing backup of the same name is replaced in a single
                // step.
                File.Move(partial, final, overwrite: true);
                completed = true;
            }
            finally
            {
                if (!completed)
                {
                    // TryDelete swallows its own I/O errors, so the original exception still
                    // propagates.
                    TryDelete(partial);
                }
            }
            // The share is the witness: confirming the size read back turns silent truncation
            // into a retryable error.
            FileInfo written = new(final);
            // For example, if 10,485,760 bytes were expected but the share reports 9,437,184, the
            // final file is deleted and a transient TGT-2006 error is thrown.
            if (written.Length != expected)
            {
                TryDelete(final);
                throw SizeMismatch(remoteName, written.Length, expected);
            }
            // The last-write time is read as UTC and given a zero offset.
            return new RemoteFile(remoteName, written.Length, new DateTimeOffset(written.LastWriteTimeUtc, TimeSpan.Zero));
        }).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken cancellationToken) =>
        RunAsync<IReadOnlyList<RemoteFile>>(() =>
        {
            List<RemoteFile> files = [];
            try
            {
                // Only top-level files are listed, and names are not filtered, so partial files
                // and probes also appear.
                foreach (FileInfo entry in new DirectoryInfo(_root).EnumerateFiles("*", SearchOption.TopDirectoryOnly))
                {
                    // Cancellation is checked once per entry, so a large folder can be abandoned
                    // partway through.
                    cancellationToken.ThrowIfCancellationRequested();
                    files.Add(new RemoteFile(entry.Name, entry.Length, new DateTimeOffset(entry.LastWriteTimeUtc, TimeSpan.Zero)));
                }
            }
            catch (DirectoryNotFoundException)
            {
                // A folder that is not there yet holds no backups.
            }
            // The work here is synchronous; it is wrapped in a completed task only to fit
            // RunAsync, which still runs it inside the context.
            return Task.FromResult<IReadOnlyList<RemoteFile>>(files);
        });

    /// <inheritdoc/>
    public Task DeleteAsync(string remoteName, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        return RunAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // File.Delete does not throw for a file that does not exist, so deleting twice is not
            // an error.
            File.Delete(PathOf(remoteName));
            // The bool is a placeholder that lets this method use the RunAsync(Func<Task<bool>>)
            // adapter.
            return Task.FromResult(true);
        });
    }

    /// <inheritdoc/>
    public Task<Stream> OpenReadAsync(string remoteName, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        // The caller owns and must dispose the returned stream. Unlike ReadTextAsync, a missing
        // file surfaces here as a mapped error, not as null.
        return RunAsync<Stream>(() => Task.FromResult<Stream>(new FileStream(PathOf(remoteName), FileMode.Open,
            FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan)));
    }

    /// <inheritdoc/>
    public Task<string?> ReadTextAsync(string remoteName, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        return RunAsync<string?>(async () =>
        {
            try
            {
                // A missing file or folder yields null, so the caller can tell "absent" apart from
                // an empty string.
                return await File.ReadAllTextAsync(PathOf(remoteName), Encoding.UTF8, cancellationToken).ConfigureAwait(false);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        });
    }

    /// <inheritdoc/>
    public Task WriteTextAsync(string remoteName, string content, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        ArgumentNullException.ThrowIfNull(content);
        return RunAsync(async () =>
        {
            Directory.CreateDirectory(_root);
            string final = PathOf(remoteName);
            string partial = final + ".partial";
            bool completed = false;
            try
            {
                await using (FileStream stream = new(partial, FileMode.Create, FileAccess.Write, FileShare.None,
                    4096, FileOptions.Asynchronous))
                {
                    // UTF-8 without a byte order mark; ReadTextAsync decodes it back to the same
                    // text. An empty string produces a zero-byte file.
                    byte[] bytes = new UTF8Encoding(false).GetBytes(content);
                    await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                    stream.Flush(flushToDisk: true);
                }
                // This uses the same partial-then-move pattern as UploadAsync, but there is no
                // size check afterwards.
                File.Move(partial, final, overwrite: true);
                completed = true;
                return true;
            }
            finally
            {
                if (!completed)
                {
                    TryDelete(partial);
                }
            }
        });
    }

    /// <inheritdoc/>
    public async Task<TargetHealth> TestAsync(CancellationToken cancellationToken)
    {
        string probe = TargetFiles.NewProbeName();
        // A new GUID makes each probe's content unique, so a stale probe from another run can
        // never match.
        string content = $"VelleTor target test {Guid.NewGuid():N}";
        try
        {
            // Write, read and delete run in this order, so the test needs create, read and delete
            // rights. A TargetException from any step becomes an unhealthy result, while
            // cancellation propagates.
            await WriteTextAsync(probe, content, cancellationToken).ConfigureAwait(false);
            string? read = await ReadTextAsync(probe, cancellationToken).ConfigureAwait(false);
            await DeleteAsync(probe, cancellationToken).ConfigureAwait(false);
            return string.Equals(read, content, StringComparison.Ordinal)
                ? new TargetHealth(Id, true, new LocalizedMessage("TGT-0002", [Id]), null)
                : new TargetHealth(Id, false,
                    new LocalizedMessage("TGT-2019", [Id, Location]),
                    "Probe content differs.");
        }
        catch (TargetException exception)
        {
            // The localized message goes to the user; the exception text is kept as technical
            // detail.
            return new TargetHealth(Id, false, exception.UserMessage, exception.Message);
        }
    }

    /// <inheritdoc/>
    public Task<int> CleanupIncompleteAsync(TimeSpan olderThan, CancellationToken cancellationToken) =>
        RunAsync<int>(() =>
        {
            // For example, at 12:00 UTC with olderThan of two hours the threshold is 10:00, so
            // files written at 10:00 or earlier qualify.
            DateTime threshold = _time.GetUtcNow().UtcDateTime - olderThan;
            int removed = 0;
            try
            {
                foreach (FileInfo entry in new DirectoryInfo(_root).EnumerateFiles("*", SearchOption.TopDirectoryOnly))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only names accepted by TargetFiles.IsOwnLeftover are deleted, so other files
                    // in the folder are left alone.
                    if (TargetFiles.IsOwnLeftover(entry.Name) && entry.LastWriteTimeUtc <= threshold)
                    {
                        entry.Delete();
                        removed++;
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                // A folder that is not there yet holds no leftovers.
            }
            return Task.FromResult(removed);
        });

    /// <inheritdoc/>
    public ValueTask DisposeAsync()
    {
        // Release the account context.
        _context.Dispose();
        // Nothing else is held open between calls, so completion is synchronous.
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Names are validated before this is called. Path.Combine only joins them onto the root.
    /// </summary>
    private string PathOf(string remoteName) => Path.Combine(_root, remoteName);

    /// <summary>
    /// This is marked transient so the caller may retry the upload.
    /// </summary>
    private TargetException SizeMismatch(string remoteName, long actual, long expected) => new(
        new LocalizedMessage("TGT-2006", [Id, remoteName, actual.ToString(CultureInfo.InvariantCulture), expected.ToString(CultureInfo.InvariantCulture)]),
        $"Target '{Id}': {remoteName} stored {actual} bytes, expected {expected}.", isTransient: true);

    /// <summary>
    /// The central wrapper: cancellation, TargetException and ArgumentException pass through
    /// unchanged. Any other exception is mapped with the target id, location and context account
    /// name.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<Task<T>> action)
    {
        try
        {
            return await _context.RunAsync(action).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (TargetException)
        {
            throw;
        }
        catch (ArgumentException)
        {
            // Validation outside this method has already rejected bad names; a stray one must
            // not be mislabelled as an access problem.
            throw;
        }
        catch (Exception exception)
        {
            throw FileSystemErrors.Map(exception, Id, Location, _context.AccountName);
        }
    }

    /// <summary>
    /// This adapter lets operations with no result reuse the generic wrapper.
    /// </summary>
    private async Task RunAsync(Func<Task<bool>> action) => await RunAsync<bool>(action).ConfigureAwait(false);

    /// <summary>
    /// Cleanup is best effort. Failing to remove a partial file must not replace the error that
    /// caused the cleanup.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // If it still exists the next cleanup removes it as a leftover.
        }
        catch (UnauthorizedAccessException)
        {
            // Likewise.
        }
    }
}

/// <summary>
/// Holds the connection settings and builds a new client for every ConnectAsync.
/// _rejectedThumbprint belongs to the connector and is reset on each connect, so Map reflects the
/// latest handshake.
/// </summary>
internal sealed class FtpConnector : IRemoteConnector
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _user;
    private readonly Core.Security.Secret _password;
    private readonly FtpTlsMode _tls;
    private readonly bool _passive;
    /// <summary>The pinned thumbprint; null on plain FTP.</summary>
    private readonly string? _pinnedThumbprint;
    /// <summary>The thumbprint the last handshake rejected, for the error message.</summary>
    private string? _rejectedThumbprint;

    /// <summary>
    /// A certificate pin is normalized and kept only for the Ftps type; every other type gets null.
    /// </summary>
    public FtpConnector(TargetOptions options, Core.Security.Secret password)
    {
        _host = options.Host.Trim();
        _port = options.EffectivePort;
        _user = options.UserName.Trim();
        _password = password;
        _tls = options.EffectiveTlsMode;
        _passive = options.PassiveMode;
        _pinnedThumbprint = options.Type == TargetType.Ftps
            ? RemoteSupport.NormalizeThumbprint(options.TlsCertificateThumbprint)
            : null;
    }

    public async Task<IRemoteSession> ConnectAsync(CancellationToken cancellationToken)
    {
        // The reset stops a rejection from an earlier handshake from being reported for an
        // unrelated later failure.
        _rejectedThumbprint = null;
        // The password is revealed only here, to build the client.
        AsyncFtpClient client = new(_host, _user, _password.Reveal(), _port, CreateConfig());
        // The handler is attached before Connect so that it runs during the TLS handshake.
        client.ValidateCertificate += OnValidateCertificate;
        try
        {
            await client.Connect(cancellationToken).ConfigureAwait(false);
            return new FtpSession(client);
        }
        catch
        {
            // On failure the client is disposed here; on success ownership passes to the
            // FtpSession.
            client.Dispose();
            throw;
        }
    }

    /// <summary>The session configuration.</summary>
    internal FtpConfig CreateConfig() => new()
    {
        EncryptionMode = _tls switch
        {
            FtpTlsMode.Explicit => FtpEncryptionMode.Explicit,
            FtpTlsMode.Implicit => FtpEncryptionMode.Implicit,
            _ => FtpEncryptionMode.None,
        },
        DataConnectionEncryption = true,
        DataConnectionType = _passive ? FtpDataConnectionType.PASV : FtpDataConnectionType.AutoPassive,
        ValidateAnyCertificate = false,
        ValidateCertificateRevocation = false,
        ConnectTimeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds,
        ReadTimeout = (int)TimeSpan.FromSeconds(60).TotalMilliseconds,
        DataConnectionConnectTimeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds,
        DataConnectionReadTimeout = (int)TimeSpan.FromMinutes(2).TotalMilliseconds,
        RetryAttempts = 1,
        // Backup data and credentials must never reach the library's third-party logging sink.
        LogToConsole = false,
        LogUserName = false,
        LogPassword = false,
    };

    /// <summary>The handshake rule.</summary>
    internal static bool IsAcceptable(string? pinnedThumbprint, X509Certificate? certificate, SslPolicyErrors errors)
    {
        if (certificate is null)
        {
            return false;
        }
        // With a pin, policy errors are ignored and only the thumbprint decides, so a self-signed
        // pinned certificate is accepted. Without a pin, the chain must validate with no errors.
        return pinnedThumbprint is null
            ? errors == SslPolicyErrors.None
            : RemoteSupport.ThumbprintMatches(pinnedThumbprint, certificate);
    }

    private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        e.Accept = IsAcceptable(_pinnedThumbprint, e.Certificate, e.PolicyErrors);
        if (!e.Accept && e.Certificate is not null)
        {
            // The SHA-256 thumbprint of the rejected certificate is kept so the error message can
            // show what the server presented.
            _rejectedThumbprint = RemoteSupport.Sha256Thumbprint(e.Certificate);
        }
    }

    /// <summary>
    /// Mapping runs in this order: an existing TargetException is returned as-is; then a recorded
    /// pin rejection; then typed FTP and TLS exceptions; then reply codes; then
    /// RemoteSupport.MapCommon; then IOException or FtpException as transient; and finally
    /// Unexpected.
    /// </summary>
    public TargetException Map(Exception exception, string targetId, string location)
    {
        if (exception is TargetException already)
        {
            return already;
        }
        string detail = $"Target '{targetId}' ({location}): {TargetException.Describe(exception)}";
        // A pin rejection takes precedence because the library may report it as any of several
        // exception types.
        if (_rejectedThumbprint is not null)
        {
            return new TargetException(new LocalizedMessage("TGT-2024", [targetId, location, _rejectedThumbprint]), detail, isTransient: false);
        }
        switch (exception)
        {
            case FtpInvalidCertificateException:
                return new TargetException(new LocalizedMessage("TGT-2025", [targetId, location]), detail, isTransient: false);
            case FtpAuthenticationException:
                return new TargetException(new LocalizedMessage("TGT-2021", [targetId, location, _user]), detail, isTransient: false);
            case FtpSecurityNotAvailableException:
            case FtpProtocolUnsupportedException:
            case AuthenticationException:
                return new TargetException(new LocalizedMessage("TGT-2025", [targetId, location]), detail, isTransient: false);
            case FtpCommandException command:
                return MapCommand(command, targetId, location, detail);
        }
        TargetException? common = RemoteSupport.MapCommon(exception, targetId, location, detail);
        if (common is not null)
        {
            return common;
        }
        return exception is IOException or FtpException
            ? new TargetException(new LocalizedMessage("TGT-2022", [targetId, location]), detail, isTransient: true)
            : RemoteSupport.Unexpected(exception, targetId, detail);
    }

    private TargetException MapCommand(FtpCommandException exception, string targetId, string location, string detail)
    {
        // A reply without a completion code becomes an empty string, which is handled after the
        // switch.
        string code = exception.CompletionCode ?? string.Empty;
        detail += $" [Reply={code}]";
        switch (code)
        {
            // Not-logged-in and need-password or need-account replies are all reported as a login
            // problem with the configured user.
            case "530":
            case "331":
            case "332":
            case "532":
                return new TargetException(new LocalizedMessage("TGT-2021", [targetId, location, _user]), detail, isTransient: false);
            // The server is out of storage or over its storage allocation; retrying would not
            // help, so this is not transient.
            case "452":
            case "552":
                return new TargetException(new LocalizedMessage("TGT-2005", [targetId, location]), detail, isTransient: false);
            // File unavailable or file name not allowed is treated as missing permission for the
            // user.
            case "550":
            case "553":
                return new TargetException(new LocalizedMessage("TGT-2023", [targetId, location, _user]), detail, isTransient: false);
            // Service closing, data connection failure and aborted transfer are connection
            // problems and are retried.
            case "421":
            case "425":
            case "426":
                return new TargetException(new LocalizedMessage("TGT-2022", [targetId, location]), detail, isTransient: true);
        }
        // Other 4xx replies are usually temporary, the rest are rejections of this request.
        bool retryable = code.Length > 0 && code[0] == '4';
        // For example, "450" is not listed above and starts with '4', so it is retryable; "500" is
        // not. An empty code is shown as "FTP" and is not retryable.
        return new TargetException(new LocalizedMessage("TGT-2028", [targetId, location, code.Length == 0 ? "FTP" : code]), detail, retryable);
    }

    /// <summary>
    /// Owns a single connected client for its whole lifetime and disposes it in DisposeAsync.
    /// </summary>
    private sealed class FtpSession : IRemoteSession, IAsyncDisposable
    {
        private AsyncFtpClient _client;

        public FtpSession(AsyncFtpClient client) => _client = client;

        public async Task EnsureDirectoryAsync(string directory, CancellationToken cancellationToken)
        {
            if (!await _client.DirectoryExists(directory, cancellationToken).ConfigureAwait(false))
            {
                // The directory is created recursively, so missing parent folders are created as
                // well.
                await _client.CreateDirectory(directory, true, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task UploadAsync(Stream source, string remotePath, CancellationToken cancellationToken)
        {
            // Existing files are overwritten and the remote folder is not created here, so
            // EnsureDirectoryAsync must run first.
            FtpStatus status = await _client.UploadStream(source, remotePath,
                FtpRemoteExists.Overwrite, false, null, cancellationToken).ConfigureAwait(false);
            if (status != FtpStatus.Success)
            {
                throw new IOException("The FTP server did not accept the upload.");
            }
        }

        public async Task<IReadOnlyList<RemoteFile>> ListAsync(string directory, CancellationToken cancellationToken)
        {
            // The time is captured before listing and used as the modification time for entries
            // whose time the server does not report.
            DateTimeOffset listedAt = DateTimeOffset.UtcNow;
            if (!await _client.DirectoryExists(directory, cancellationToken).ConfigureAwait(false))
            {
                return [];
            }
            FtpListItem[] items = await _client
                .GetListing(directory, FtpListOption.Modify | FtpListOption.Size, cancellationToken)
                .ConfigureAwait(false);
            List<RemoteFile> files = [];
            foreach (FtpListItem item in items)
            {
                // On a flat backup folder a directory entry is unexpected, but it must not be
                // counted as a backup file if one appears.
                if (item.Type != FtpObjectType.File)
                {
                    continue;
                }
                // DateTime.MinValue means the time was not reported. Reported times are treated as
                // UTC.
                DateTimeOffset modified = item.Modified == DateTime.MinValue
                    ? listedAt
                    : new DateTimeOffset(DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc));
                // A size the server does not know, reported as a negative value, is clamped to 0.
                files.Add(new RemoteFile(item.Name, Math.Max(0, item.Size), modified));
            }
            return files;
        }

        public async Task<long?> GetSizeAsync(string remotePath, CancellationToken cancellationToken)
        {
            if (!await _client.FileExists(remotePath, cancellationToken).ConfigureAwait(false))
            {
                return null;
            }
            // The value -1 marks a size the server does not report, which falls through to the
            // listing lookup.
            long size = await _client.GetFileSize(remotePath, -1L, cancellationToken).ConfigureAwait(false);
            if (size >= 0)
            {
                return size;
            }
            // The server does not report the size; the listing almost always does.
            string name = remotePath[(remotePath.LastIndexOf('/') + 1)..];
            // For example, "/backups/a.bak" is looked up as "a.bak" in the listing of its parent
            // folder. If the name is not found, the result is null.
            IReadOnlyList<RemoteFile> entries = await ListAsync(RemoteSupport.ParentOf(remotePath), cancellationToken).ConfigureAwait(false);
            return entries.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal))?.SizeBytes;
        }

        public async Task RenameAsync(string from, string to, CancellationToken cancellationToken)
        {
            // A false result becomes an IOException, which Map classifies as a transient
            // connection error.
            if (!await _client.MoveFile(from, to, FtpRemoteExists.Overwrite, cancellationToken).ConfigureAwait(false))
            {
                throw new IOException("The FTP server did not rename the file.");
            }
        }

        public async Task DeleteAsync(string remotePath, CancellationToken cancellationToken)
        {
            // Checking first means deleting a missing file is not an error.
            if (await _client.FileExists(remotePath, cancellationToken).ConfigureAwait(false))
            {
                await _client.DeleteFile(remotePath, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<byte[]?> ReadAllBytesAsync(string remotePath, CancellationToken cancellationToken)
        {
            if (!await _client.FileExists(remotePath, cancellationToken).ConfigureAwait(false))
            {
                return null;
            }
            // A null download becomes an IOException so the caller never receives null for a file
            // that exists.
            return await _client.DownloadBytes(remotePath, cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("The FTP server did not return the file.");
        }

        public async Task WriteAllBytesAsync(byte[] content, string remotePath, CancellationToken cancellationToken)
        {
            FtpStatus status = await _client.UploadBytes(content, remotePath,
                FtpRemoteExists.Overwrite, false, null, cancellationToken).ConfigureAwait(false);
            if (status != FtpStatus.Success)
            {
                throw new IOException("The FTP server did not accept the upload.");
            }
        }

        public async Task<Stream?> OpenReadAsync(string remotePath, CancellationToken cancellationToken)
        {
            // A missing file yields null rather than an error, matching GetSizeAsync and
            // ReadAllBytesAsync.
            if (!await _client.FileExists(remotePath, cancellationToken).ConfigureAwait(false))
            {
                return null;
            }
            return await _client.OpenRead(remotePath, FtpDataType.Binary, 0L,
                false, cancellationToken).ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // Best effort; never mask an original failure while returning the connection.
                if (_client.IsConnected)
                {
                    using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
                    // The five-second limit keeps an unresponsive server from stalling disposal.
                    await _client.Disconnect(timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // The client is disposed below either way.
            }
            finally
            {
                // Disposal always runs, even when the disconnect fails or times out.
                _client.Dispose();
            }
        }
    }
}
