/*
 * Tests TargetDispatcher's upload of one backup package to one or more local targets. Each real
 * target is wrapped in Flaky, so its first uploads throw a chosen TargetException. The dispatcher
 * allows up to three attempts with no delay, and its result gives each target's status, attempt
 * count and message. The first test also reads the manifest back through a fresh target to check
 * the entry written after the retried upload.
 */
using VelleTor.Backup.Targets;

namespace VelleTor.Tests.Targets;

public sealed class TargetDispatcherTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velletor-dispatch-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>A local target whose first uploads fail as the given exception does.</summary>
    private sealed class Flaky(IBackupTarget inner, int failures, Exception failure) : IBackupTarget
    {
        public string Id => inner.Id;
        public TargetType Type => inner.Type;
        public string Location => inner.Location;
        public Task<RemoteFile> UploadAsync(string localFile, string remoteName, CancellationToken ct) =>
            failures-- > 0 ? throw failure : inner.UploadAsync(localFile, remoteName, ct);
        public Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct) => inner.ListAsync(ct);
        public Task DeleteAsync(string remoteName, CancellationToken ct) => inner.DeleteAsync(remoteName, ct);
        public Task<Stream> OpenReadAsync(string remoteName, CancellationToken ct) => inner.OpenReadAsync(remoteName, ct);
        public Task<string?> ReadTextAsync(string remoteName, CancellationToken ct) => inner.ReadTextAsync(remoteName, ct);
        public Task WriteTextAsync(string remoteName, string content, CancellationToken ct) => inner.WriteTextAsync(remoteName, content, ct);
        public Task<TargetHealth> TestAsync(CancellationToken ct) => inner.TestAsync(ct);
        public Task<int> CleanupIncompleteAsync(TimeSpan olderThan, CancellationToken ct) => inner.CleanupIncompleteAsync(olderThan, ct);
        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }

    /// <summary>
    /// Three attempts at most, no initial delay and no jitter keep the attempt counts exact and the
    /// retries immediate.
    /// </summary>
    private static TargetDispatcher Dispatcher() =>
        new(new TargetDispatcherOptions { Retry = new RetryOptions { MaxAttempts = 3, InitialDelay = TimeSpan.Zero, UseJitter = false } });

    private async Task<BackupUpload> UploadAsync()
    {
        var local = Path.Combine(_root, "package.sdlb");
        // A 64-byte package whose entry claims a 4096-byte .bak, so the two sizes can be told
        // apart in the manifest.
        await File.WriteAllBytesAsync(local, new byte[64]);
        var created = new DateTimeOffset(2026, 3, 10, 2, 0, 0, TimeSpan.Zero);
        return new BackupUpload
        {
            LocalFile = local,
            Entry = new ManifestEntry
            {
                FileName = SdlFileName.Format("SRV", "Sales", BackupFileType.Full, created),
                Server = "SRV", Database = "Sales", Type = BackupFileType.Full, CreatedUtc = created, BakSizeBytes = 4096,
            },
        };
    }

    private TargetOptions Options(string id) => new() { Id = id, Type = TargetType.Local, Path = Path.Combine(_root, id) };

    [Fact]
    public async Task TransientFailure_IsRetried_AndTheManifestKeepsTheEntry()
    {
        var upload = await UploadAsync();
        // Marked transient, so the dispatcher retries it; one failure and then a success gives 2
        // attempts.
        var transient = new TargetException(new("TGT-2002", "a", "x"), "network blip", isTransient: true);

        var result = await Dispatcher().DispatchAsync(upload, [Options("a")],
            o => new Flaky(TargetFactory.Create(o, LocalTargetTests.NoSecret), 1, transient), default);

        var only = Assert.Single(result.Targets);
        Assert.Equal(TargetStatus.Succeeded, only.Status);
        Assert.Equal(2, only.Attempts);
        await using var check = TargetFactory.Create(Options("a"), LocalTargetTests.NoSecret);
        var entry = Assert.Single((await ManifestStore.ReadAsync(check, default)).Entries);
        // SizeBytes is the uploaded package's 64 bytes, while BakSizeBytes keeps the 4096 the
        // entry came in with.
        Assert.Equal(64, entry.SizeBytes);
        Assert.Equal(4096, entry.BakSizeBytes);
    }

    [Fact]
    public async Task OneOfTwoTargetsFailing_FailsOnlyThatOne()
    {
        var upload = await UploadAsync();
        // Not marked transient, so target b stops after its first attempt, even though Flaky would
        // fail 9 times.
        var refused = new TargetException(new("TGT-2003", "b", "x", "svc"), "access denied");

        var result = await Dispatcher().DispatchAsync(upload, [Options("a"), Options("b")],
            o => new Flaky(TargetFactory.Create(o, LocalTargetTests.NoSecret), o.Id == "b" ? 9 : 0, refused), default);

        // One successful target is enough for AnySucceeded; AllSucceeded needs both.
        Assert.True(result.AnySucceeded);
        Assert.False(result.AllSucceeded);
        var failed = Assert.Single(result.FailedTargets);
        Assert.Equal(("b", "TGT-2003", 1), (failed.TargetId, failed.Message.Code, failed.Attempts));
        Assert.Equal(TargetStatus.Succeeded, result.Targets.Single(t => t.TargetId == "a").Status);
    }
}
