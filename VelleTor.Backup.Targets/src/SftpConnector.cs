using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;
using VelleTor.Core;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>A server's host key, as a person would confirm it.</summary>
public sealed record HostKeyInfo(string Algorithm, string FingerprintSha256);

/// <summary>
/// SFTP over SSH.
/// </summary>
/// <remarks>
/// <para>Host-key pinning is mandatory and checked by comparing the server's SHA-256 fingerprint
/// with the configured one. A target without a matching fingerprint does not connect.</para>
/// <para>Authentication is by public key, by password, or both.</para>
/// <para>Connecting passes the cancellation token to the library.</para>
/// </remarks>
internal sealed class SftpConnector : IRemoteConnector
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _user;
    private readonly Secret? _password;
    private readonly string? _keyPath;
    private readonly Secret? _passphrase;
    private readonly string _expectedFingerprint;

    /// <summary>The expected and observed fingerprints of a host key that did not match.</summary>
    private (string Expected, string Observed)? _mismatch;

    public SftpConnector(TargetOptions options, Secret? password, Secret? passphrase)
    {
        _host = options.Host.Trim();
        _port = options.EffectivePort;
        _user = options.UserName.Trim();
        _password = password;
        _passphrase = passphrase;
        _keyPath = string.IsNullOrWhiteSpace(options.PrivateKeyPath) ? null : options.PrivateKeyPath.Trim();
        // An unset fingerprint becomes empty, so whether any key can match it rests on
        // FingerprintMatches.
        _expectedFingerprint = RemoteSupport.NormalizeFingerprint(options.HostKeyFingerprint) ?? string.Empty;
    }

    public async Task<IRemoteSession> ConnectAsync(CancellationToken cancellationToken)
    {
        // Cleared per attempt so a mismatch from an earlier connection is not blamed on a later
        // failure.
        _mismatch = null;

        var connection = new ConnectionInfo(_host, _port, _user, [.. BuildAuthentication()])
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        var client = new SftpClient(connection)
        {
            OperationTimeout = TimeSpan.FromMinutes(5),
        };
        // Keep-alives stop an idle control channel being dropped between long uploads and the
        // rename that follows.
        client.KeepAliveInterval = TimeSpan.FromSeconds(30);

        // Mandatory pinning. The comparison is ours, not the library's, so the mismatch can be
        // reported with both fingerprints.
        client.HostKeyReceived += (_, e) =>
        {
            var observed = RemoteSupport.NormalizeFingerprint(e.FingerPrintSHA256) ?? string.Empty;
            e.CanTrust = RemoteSupport.FingerprintMatches(_expectedFingerprint, observed);
            if (!e.CanTrust)
            {
                // Recorded before the library aborts the connection, so Map can report both
                // fingerprints whatever exception follows.
                _mismatch = (_expectedFingerprint, observed);
            }
        };

        try
        {
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return new SftpSession(client);
        }
        catch
        {
            // A client that never connected is not handed to a session, so it is released here
            // before the failure propagates.
            client.Dispose();
            throw;
        }
    }

    /// <summary>Key first, then password.</summary>
    private List<AuthenticationMethod> BuildAuthentication()
    {
        var methods = new List<AuthenticationMethod>();

        if (_keyPath is not null)
        {
            try
            {
                // The passphrase is revealed only for the key load and only when one was supplied.
                PrivateKeyFile key = _passphrase is null
                    ? new PrivateKeyFile(_keyPath)
                    : new PrivateKeyFile(_keyPath, _passphrase.Reveal());
                methods.Add(new PrivateKeyAuthenticationMethod(_user, key));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Only the exception's type name travels on, so no message can echo the passphrase.
                throw new PrivateKeyLoadException(_keyPath, exception.GetType().Name);
            }
        }

        if (_password is not null)
        {
            // The same revealed value serves both methods below; the prompt handler holds it for
            // the lifetime of the connection info.
            var password = _password.Reveal();
            methods.Add(new PasswordAuthenticationMethod(_user, password));

            // Many OpenSSH servers disable plain password auth and accept the same secret through
            // keyboard-interactive, so the password answers every prompt as well.
            var interactive = new KeyboardInteractiveAuthenticationMethod(_user);
            interactive.AuthenticationPrompt += (_, e) =>
            {
                foreach (var prompt in e.Prompts)
                {
                    prompt.Response = password;
                }
            };
            methods.Add(interactive);
        }

        return methods;
    }

    /// <summary>
    /// Dials a host and reports the key a person would confirm, before there is a target at all.
    /// </summary>
    /// <remarks>
    /// The connection uses the <c>none</c> authentication method and never trusts the key; the key
    /// exchange before the refusal is what delivers it.
    /// </remarks>
    internal static async Task<HostKeyInfo> DiscoverAsync(string host, int port, CancellationToken cancellationToken)
    {
        HostKeyInfo? found = null;

        // The fixed user name only frames the handshake; no authentication can succeed with the
        // none method.
        var client = new SftpClient(new ConnectionInfo(host, port, "velletor", new NoneAuthenticationMethod("velletor"))
        {
            Timeout = TimeSpan.FromSeconds(20),
        });

        try
        {
            client.HostKeyReceived += (_, e) =>
            {
                found = new HostKeyInfo(e.HostKeyName, RemoteSupport.NormalizeFingerprint(e.FingerPrintSHA256) ?? string.Empty);

                // Not trusted on purpose: this connection only collects the key.
                e.CanTrust = false;
            };

            try
            {
                await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            }
            catch when (found is not null)
            {
                // The key was captured before the connection failed; there is still a key to confirm.
            }

            return found
                ?? throw new IOException("The server did not present a host key.");
        }
        finally
        {
            // The client is disposed on every path, including when the key was found and the
            // connect threw.
            client?.Dispose();
        }
    }

    public TargetException Map(Exception exception, string targetId, string location)
    {
        // Already mapped failures pass through unchanged, so wrapping a mapping twice cannot
        // change its message.
        if (exception is TargetException already)
        {
            return already;
        }

        var diagnostic = $"Target '{targetId}' ({location}): {TargetException.Describe(exception)}";

        // A host-key mismatch is checked before the exception type, because the library reports it
        // as an ordinary connection failure, which would otherwise be retried as transient.
        if (_mismatch is { } mismatch)
        {
            return new TargetException(
                new LocalizedMessage("TGT-2026", targetId, location, mismatch.Expected, mismatch.Observed),
                diagnostic);
        }

        switch (exception)
        {
            case PrivateKeyLoadException keyLoad:
                return new TargetException(
                    new LocalizedMessage("TGT-2027", targetId, keyLoad.Path),
                    $"Target '{targetId}': private key '{keyLoad.Path}' could not be loaded ({keyLoad.Reason}).");

            // Wrong credentials are not transient; retrying would only repeat the refusal.
            case SshAuthenticationException:
                return new TargetException(new LocalizedMessage("TGT-2021", targetId, location, _user), diagnostic);

            // Permission denied is neither transient nor an authentication failure.
            case SftpPermissionDeniedException:
                return new TargetException(new LocalizedMessage("TGT-2023", targetId, location, _user), diagnostic);

            case SftpPathNotFoundException:
                return new TargetException(new LocalizedMessage("TGT-2001", targetId, location), diagnostic);

            case SshOperationTimeoutException or SshConnectionException or ProxyException:
                return new TargetException(new LocalizedMessage("TGT-2022", targetId, location), diagnostic, isTransient: true);

            // Out-of-space is the one write-time cause worth its own line; it is told apart by message.
            case SftpException sftp when sftp.Message.Contains("space", StringComparison.OrdinalIgnoreCase)
                || sftp.Message.Contains("quota", StringComparison.OrdinalIgnoreCase):
                return new TargetException(new LocalizedMessage("TGT-2005", targetId, location), diagnostic);

            // Any other SSH or SFTP failure is reported with its type and may be retried.
            case SshException:
                return new TargetException(
                    new LocalizedMessage("TGT-2028", targetId, location, exception.GetType().Name),
                    diagnostic,
                    isTransient: true);

            default:
                var mapped = RemoteSupport.MapCommon(exception, targetId, location, diagnostic);
                if (mapped is not null)
                {
                    return mapped;
                }

                // An I/O failure on the connection is retried on a fresh connection.
                return exception is System.IO.IOException
                    ? new TargetException(new LocalizedMessage("TGT-2022", targetId, location), diagnostic, isTransient: true)
                    : RemoteSupport.Unexpected(exception, targetId, diagnostic);
        }
    }

    /// <summary>The remote-session surface over a connected <see cref="SftpClient"/>.</summary>
    private sealed class SftpSession : IRemoteSession
    {
        private readonly SftpClient _client;

        public SftpSession(SftpClient client) => _client = client;

        public async Task EnsureDirectoryAsync(string directory, CancellationToken cancellationToken)
        {
            // A leading '/' keeps the path absolute on the server's filesystem.
            var absolute = directory.StartsWith('/');
            var current = absolute ? "/" : string.Empty;

            foreach (var segment in directory.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                // The cases keep exactly one '/' between segments: the root "/" already ends in
                // one, and a relative path starts without it.
                current = current.Length == 0 ? segment : current.EndsWith('/') ? current + segment : current + "/" + segment;
                // Checking first lets a directory that already exists pass without a create error;
                // two passes racing can still collide.
                if (!await _client.ExistsAsync(current, cancellationToken).ConfigureAwait(false))
                {
                    await _client.CreateDirectoryAsync(current, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public Task UploadAsync(Stream source, string remotePath, CancellationToken cancellationToken)
            => _client.UploadFileAsync(source, remotePath, canOverride: true, null, cancellationToken);

        public async Task<IReadOnlyList<RemoteFile>> ListAsync(string directory, CancellationToken cancellationToken)
        {
            var result = new List<RemoteFile>();
            try
            {
                await foreach (var item in _client.ListDirectoryAsync(directory, cancellationToken).ConfigureAwait(false))
                {
                    if (item.IsRegularFile)
                    {
                        // SFTP timestamps are UTC; anchoring them at offset zero keeps every
                        // retention decision in one timeline.
                        result.Add(new RemoteFile(item.Name, item.Length, new DateTimeOffset(item.LastWriteTimeUtc, TimeSpan.Zero)));
                    }
                }
            }
            catch (SftpPathNotFoundException)
            {
                // Absent is an empty listing, as on the filesystem target.
            }

            return result;
        }

        public async Task<long?> GetSizeAsync(string remotePath, CancellationToken cancellationToken)
        {
            try
            {
                var attributes = await _client.GetAsync(remotePath, cancellationToken).ConfigureAwait(false);
                return attributes.Length;
            }
            catch (SftpPathNotFoundException)
            {
                return null;
            }
        }

        public async Task RenameAsync(string from, string to, CancellationToken cancellationToken)
        {
            // An absent destination takes the plain rename, which every SFTP v3 server supports.
            if (!await _client.ExistsAsync(to, cancellationToken).ConfigureAwait(false))
            {
                await _client.RenameFileAsync(from, to, cancellationToken).ConfigureAwait(false);
                return;
            }

            // SFTP v3 rename fails over an existing destination. The POSIX rename, which replaces
            // the destination, is tried first; where the server refuses it, the destination is
            // removed and the plain rename is used. A denied or missing path is passed on, as the
            // plain rename would fail on it too.
            try
            {
                // The overwriting rename is run on a worker thread; the token only stops it from
                // starting, not once running.
                await Task.Run(() => _client.RenameFile(from, to, true), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is NotSupportedException
                or SshException and not (SftpPermissionDeniedException or SftpPathNotFoundException))
            {
                // Between delete and rename the destination is briefly absent; a failure here
                // leaves only the source.
                await _client.DeleteFileAsync(to, cancellationToken).ConfigureAwait(false);
                await _client.RenameFileAsync(from, to, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteAsync(string remotePath, CancellationToken cancellationToken)
        {
            try
            {
                await _client.DeleteFileAsync(remotePath, cancellationToken).ConfigureAwait(false);
            }
            catch (SftpPathNotFoundException)
            {
                // Already gone is the desired end state.
            }
        }

        public async Task<byte[]?> ReadAllBytesAsync(string remotePath, CancellationToken cancellationToken)
        {
            try
            {
                using var buffer = new MemoryStream();
                await _client.DownloadFileAsync(remotePath, buffer, cancellationToken).ConfigureAwait(false);
                // The whole file is held in memory, so this suits small files, not backups.
                return buffer.ToArray();
            }
            catch (SftpPathNotFoundException)
            {
                return null;
            }
        }

        public async Task WriteAllBytesAsync(byte[] content, string remotePath, CancellationToken cancellationToken)
        {
            using var buffer = new MemoryStream(content, writable: false);
            await _client.UploadFileAsync(buffer, remotePath, canOverride: true, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Stream?> OpenReadAsync(string remotePath, CancellationToken cancellationToken)
        {
            try
            {
                // The caller owns the returned handle and must dispose it; it depends on this
                // session's client staying open.
                return await _client.OpenAsync(remotePath, FileMode.Open, FileAccess.Read, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (SftpPathNotFoundException)
            {
                return null;
            }
        }

        public ValueTask DisposeAsync()
        {
            try
            {
                _client.Dispose();
            }
            catch
            {
                // A connection the server closed first may throw on disposal; nothing is left to release.
            }

            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// A configured private key could not be read.
/// </summary>
/// <remarks>
/// Carries no key material: what went wrong is reported as a type name, so no message surface can
/// echo a passphrase.
/// </remarks>
internal sealed class PrivateKeyLoadException : Exception
{
    public PrivateKeyLoadException(string path, string reason)
        : base("Private key could not be loaded.")
    {
        Path = path;
        Reason = reason;
    }

    public string Path { get; }

    public string Reason { get; }
}
