/*
 * Runs the backup targets (SFTP, FTP, FTPS, S3) and the mail notifier against live local servers
 * whose addresses, ports and credentials come from environment variables. Each target test builds
 * options in a fresh folder or prefix. It checks health first, then runs a full upload, list, read
 * and delete cycle through the target abstraction. Other tests drive the SFTP session directly,
 * probe how the health check reports a rejected password or an unmatched host key, and send a
 * notification through the outbox to the SMTP server's mailbox directory.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VelleTor.Backup.Targets;
using VelleTor.Core.Notifications;
using VelleTor.Core.Security;

namespace VelleTor.Tests.Remote;

/// <summary>
/// The remote targets and the mail transport against the real servers that .ci/servers starts on
/// 127.0.0.1; its settings file must be loaded into the environment first.
/// </summary>
public sealed class RemoteServerTests
{
    internal static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException(
            $"{name} is not set: run 'bash .ci/servers' and load /tmp/velletor-servers.env (set -a; . /tmp/velletor-servers.env; set +a).");

    /// <summary>
    /// The "s3" secret name maps to the S3 secret key, and any other name maps to the shared remote
    /// password, matching the SecretKeySecretName and PasswordSecretName set in Options.
    /// </summary>
    private static Secret Resolve(string name) => new(name == "s3" ? Env("VELLETOR_S3_SECRET_KEY") : Env("VELLETOR_REMOTE_PASSWORD"));

    /// <summary>A target of <paramref name="type"/> in a fresh folder (or prefix) on its server.</summary>
    private static TargetOptions Options(TargetType type)
    {
        // For example "t-1a2b3c4d": the first 8 hex digits of a GUID, so each call starts in an
        // empty folder and the final empty-listing check is not disturbed by other runs.
        var folder = "t-" + Guid.NewGuid().ToString("N")[..8];
        // The port variable is built from the type name, e.g. VELLETOR_FTPS_PORT. A host key is
        // pinned only for SFTP and a certificate thumbprint only for FTPS.
        return type == TargetType.S3
            ? new TargetOptions
            {
                Id = "s3", Type = type, Endpoint = Env("VELLETOR_S3_ENDPOINT"), ForcePathStyle = true, Region = "us-east-1",
                Bucket = Env("VELLETOR_S3_BUCKET"), Prefix = folder, AccessKeyId = Env("VELLETOR_S3_ACCESS_KEY"), SecretKeySecretName = "s3",
            }
            : new TargetOptions
            {
                Id = type.ToString().ToLowerInvariant(), Type = type, Host = "127.0.0.1", Path = folder,
                Port = int.Parse(Env($"VELLETOR_{type.ToString().ToUpperInvariant()}_PORT")),
                UserName = Env("VELLETOR_REMOTE_USER"), PasswordSecretName = "password",
                HostKeyFingerprint = type == TargetType.Sftp ? Env("VELLETOR_SFTP_HOSTKEY") : null,
                TlsCertificateThumbprint = type == TargetType.Ftps ? Env("VELLETOR_FTPS_THUMBPRINT") : null,
            };
    }

    [Theory]
    [InlineData(TargetType.Sftp)]
    [InlineData(TargetType.Ftp)]
    [InlineData(TargetType.Ftps)]
    [InlineData(TargetType.S3)]
    public async Task TestUploadListReadDelete_OnTheServer(TargetType type)
    {
        var options = Options(type);
        // The health check runs first, so a connection problem fails with its message code and
        // detail instead of a later exception.
        var health = await TargetTools.TestAsync(options, Resolve, default);
        Assert.True(health.Healthy, $"{health.Message.Code}: {health.Detail}");

        var local = Path.GetTempFileName();
        // 300,000 bytes whose values cycle 0 to 255, since the byte cast wraps 256 back to 0.
        byte[] content = [.. Enumerable.Range(0, 300_000).Select(i => (byte)i)];
        await File.WriteAllBytesAsync(local, content);
        var name = SdlFileName.Format("SRV", "Sales", BackupFileType.Full, DateTimeOffset.UtcNow);
        await using var target = TargetFactory.Create(options, Resolve);
        try
        {
            Assert.Equal(content.Length, (await target.UploadAsync(local, name, default)).SizeBytes);
            // The manifest is rewritten after every backup: the second write replaces the first.
            await target.WriteTextAsync(TargetFiles.ManifestFileName, "[]", default);
            await target.WriteTextAsync(TargetFiles.ManifestFileName, "{}", default);
            // The listing is sorted ordinally, so the expected order requires the backup name to
            // sort before the manifest name.
            Assert.Equal([name, TargetFiles.ManifestFileName],
                (await target.ListAsync(default)).Select(f => f.Name).Order(StringComparer.Ordinal));
            await using (var read = await target.OpenReadAsync(name, default))
            {
                using var copy = new MemoryStream();
                await read.CopyToAsync(copy);
                Assert.Equal(content, copy.ToArray());
            }

            // Reading "{}" rather than "[]" shows the second write replaced the first.
            Assert.Equal("{}", await target.ReadTextAsync(TargetFiles.ManifestFileName, default));
            await target.DeleteAsync(name, default);
            await target.DeleteAsync(TargetFiles.ManifestFileName, default);
            Assert.Empty(await target.ListAsync(default));
            // A missing file reads back as null rather than throwing.
            Assert.Null(await target.ReadTextAsync(name, default));
        }
        finally
        {
            // Only the local temp file is removed here; the remote files are deleted inside the
            // try.
            File.Delete(local);
        }
    }

    [Fact]
    public async Task Sftp_RenameOverAnExistingFile_KeepsItWhenTheSourceIsMissing()
    {
        var options = Options(TargetType.Sftp);
        await using var session = await new SftpConnector(options, Resolve("password"), null).ConnectAsync(default);
        await session.EnsureDirectoryAsync(options.Path, default);
        string final = options.Path + "/" + TargetFiles.ManifestFileName;
        await session.WriteAllBytesAsync("{}"u8.ToArray(), final, default);

        // The partial-suffix source was never written, so the rename must fail, and the next line
        // proves the existing target still holds its original bytes.
        await Assert.ThrowsAnyAsync<Exception>(() => session.RenameAsync(final + TargetFiles.PartialSuffix, final, default));
        Assert.Equal("{}"u8.ToArray(), await session.ReadAllBytesAsync(final, default));
        await session.DeleteAsync(final, default);
    }

    [Fact]
    public async Task TargetTest_NamesWrongPasswordAndUnknownHostKey()
    {
        foreach (var type in new[] { TargetType.Sftp, TargetType.Ftps })
        {
            // The resolver returns the same wrong secret for every name, and both SFTP and FTPS
            // are expected to report code TGT-2021.
            var wrongPassword = await TargetTools.TestAsync(Options(type), _ => new Secret("not-the-password"), default);
            Assert.False(wrongPassword.Healthy);
            Assert.Equal("TGT-2021", wrongPassword.Message.Code);
        }

        var unknownKey = Options(TargetType.Sftp);
        // A well-formed fingerprint that cannot match the server's key.
        unknownKey.HostKeyFingerprint = "SHA256:" + new string('A', 43);
        var mismatch = await TargetTools.TestAsync(unknownKey, Resolve, default);
        Assert.False(mismatch.Healthy);
        Assert.Equal("TGT-2026", mismatch.Message.Code);
        // The last message argument carries the fingerprint the server actually presented.
        Assert.Equal(Env("VELLETOR_SFTP_HOSTKEY"), mismatch.Message.Args[^1]);
        // The editor's way to learn the key to pin.
        Assert.Equal(Env("VELLETOR_SFTP_HOSTKEY"), (await TargetTools.DiscoverHostKeyAsync(unknownKey, default)).Key?.FingerprintSha256);
    }

    [Fact]
    public async Task Mail_ThroughOutboxAndSmtp_LandsInTheMailbox()
    {
        var options = new NotificationOptions
        {
            Enabled = true,
            Recipients = ["dba@example.test"],
            Smtp = new SmtpOptions { Host = "127.0.0.1", Port = int.Parse(Env("VELLETOR_SMTP_PORT")), Security = SmtpSecurity.None, From = "velletor@example.test" },
        };
        var subject = "VelleTor test " + Guid.NewGuid().ToString("N");
        var database = Path.Combine(Path.GetTempPath(), subject + ".db");
        // The using block disposes the notifier before its database file is deleted.
        using (var notifier = new OutboxNotifier(database, options, new SmtpMailTransport(options.Smtp, Resolve), TimeProvider.System, NullLogger.Instance))
        {
            await notifier.SendAsync(new Notification(NotificationKind.Failure, subject, "A backup failed.", "<p>A backup failed.</p>"), default);
        }

        File.Delete(database);
        // The GUID in the subject picks out this run's message among all files in the mailbox's
        // new folder.
        var mails = Directory.GetFiles(Path.Combine(Env("VELLETOR_SMTP_MAILBOX"), "new")).Select(File.ReadAllText);
        Assert.Contains(mails, m => m.Contains(subject, StringComparison.Ordinal) && m.Contains("dba@example.test", StringComparison.Ordinal));
    }
}
