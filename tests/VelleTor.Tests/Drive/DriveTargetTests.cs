/*
 * Tests the Google Drive and OneDrive backup targets and the OAuth PKCE sign-in against
 * StandInDrive. That in-process drive answers through the HttpMessageHandler it creates, counts
 * uploaded chunks and accepts the refresh token refresh-1. Targets are built with TargetFactory
 * from Options and Settings, with every secret resolving to that token. The tests cover an upload,
 * list, read and delete round trip, an upload session lost mid-transfer that TargetDispatcher
 * retries from the start, and a sign-in whose consent redirect is followed by the Browser class.
 */
using System.Globalization;
using DriveStandIn;
using VelleTor.Backup.Targets;
using VelleTor.Core.Security;

namespace VelleTor.Tests.Drive;

/// <summary>The Google Drive and OneDrive targets against the drive stand-in, answering in-process.</summary>
public sealed class DriveTargetTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velletor-drive-").FullName;
    private readonly StandInDrive _drive;

    /// <summary>
    /// PageSize 2 makes the drive split listings into pages, so listing three files crosses a page
    /// boundary.
    /// </summary>
    public DriveTargetTests() => _drive = new StandInDrive(Path.Combine(_root, "drive"), "refresh-1") { PageSize = 2 };

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The no-op Delay removes waits between attempts, and a ChunkSizeBytes of 1 is below either
    /// provider's smallest chunk size.
    /// </summary>
    private DriveTargetSettings Settings() => new()
    {
        CreateHandler = _drive.CreateHandler,
        Delay = (_, _) => Task.CompletedTask,
        ChunkSizeBytes = 1,
    };

    private static TargetOptions Options(TargetType type) => new()
    {
        Id = "cloud", Type = type, Path = "VelleTor/Nightly", ClientId = "client", RefreshTokenSecretName = "drive.refresh",
    };

    /// <summary>
    /// Every secret name resolves to refresh-1, the refresh token the drive was created with.
    /// </summary>
    private static Secret Resolve(string name) => new("refresh-1");

    /// <summary>Three chunks at the smallest chunk size of either provider (256 / 320 KiB).</summary>
    private async Task<(string Path, byte[] Bytes)> LocalFileAsync()
    {
        // 700 KiB is 716,800 bytes, which is three chunks either way: at 256 KiB it splits as
        // 262,144 + 262,144 + 192,512, and at 320 KiB as 327,680 + 327,680 + 61,440.
        var bytes = new byte[700 * 1024];
        // A fixed seed gives the same content on every run.
        new Random(7).NextBytes(bytes);
        var path = Path.Combine(_root, "package.sdlb");
        await File.WriteAllBytesAsync(path, bytes);
        return (path, bytes);
    }

    private static async Task<byte[]> ReadAsync(IBackupTarget target, string name)
    {
        await using var read = await target.OpenReadAsync(name, default);
        using var copy = new MemoryStream();
        await read.CopyToAsync(copy);
        return copy.ToArray();
    }

    [Theory]
    [InlineData(TargetType.GoogleDrive)]
    [InlineData(TargetType.OneDrive)]
    public async Task ChunkedUploadListReadDelete_RoundTripsAFile(TargetType type)
    {
        var (local, bytes) = await LocalFileAsync();
        var name = SdlFileName.Format("SRV", "Sales", BackupFileType.Full, DateTimeOffset.UtcNow);
        await using var target = TargetFactory.Create(Options(type), Resolve, null, Settings());

        Assert.True((await target.TestAsync(default)).Healthy);
        // Chunks is a running total on the drive, so the upload's share is the difference from
        // this reading, which leaves out anything TestAsync sent.
        var before = _drive.Chunks;
        var stored = await target.UploadAsync(local, name, default);
        Assert.Equal(3, _drive.Chunks - before);
        await target.WriteTextAsync("a.json", "{}", default);
        await target.WriteTextAsync("b.json", "{}", default);

        Assert.Equal(bytes.Length, stored.SizeBytes);
        // Names are sorted ordinally so the check does not depend on the order in which the
        // listing pages return them.
        Assert.Equal([name, "a.json", "b.json"], (await target.ListAsync(default)).Select(f => f.Name).Order(StringComparer.Ordinal));
        Assert.Equal(bytes, await ReadAsync(target, name));
        await target.DeleteAsync(name, default);
        Assert.DoesNotContain(name, (await target.ListAsync(default)).Select(f => f.Name));
        // ReadTextAsync returns null for a name that no longer exists.
        Assert.Null(await target.ReadTextAsync(name, default));
    }

    [Theory]
    [InlineData(TargetType.GoogleDrive)]
    [InlineData(TargetType.OneDrive)]
    public async Task LostUploadSession_TheDispatcherStartsTheUploadOver(TargetType type)
    {
        var (local, bytes) = await LocalFileAsync();
        var created = new DateTimeOffset(2026, 3, 10, 2, 0, 0, TimeSpan.Zero);
        var name = SdlFileName.Format("SRV", "Sales", BackupFileType.Full, created);
        var upload = new BackupUpload
        {
            LocalFile = local,
            Entry = new ManifestEntry { FileName = name, Server = "SRV", Database = "Sales", Type = BackupFileType.Full, CreatedUtc = created },
        };
        var dispatcher = new TargetDispatcher(new TargetDispatcherOptions { Retry = new RetryOptions { MaxAttempts = 2, InitialDelay = TimeSpan.Zero, UseJitter = false } });
        // The drive drops the upload session after one chunk, so the first attempt fails and the
        // second, allowed by MaxAttempts 2 with no delay, uploads from the start.
        _drive.DropSessionAfterChunks = 1;

        var result = await dispatcher.DispatchAsync(upload, [Options(type)], o => TargetFactory.Create(o, Resolve, null, Settings()), default);

        var only = Assert.Single(result.Targets);
        Assert.Equal((TargetStatus.Succeeded, 2), (only.Status, only.Attempts));
        await using var target = TargetFactory.Create(Options(type), Resolve, null, Settings());
        Assert.Equal(bytes, await ReadAsync(target, name));
    }

    /// <summary>Opens the consent page through the stand-in, and follows its redirect as a browser would.</summary>
    private sealed class Browser(HttpMessageHandler provider) : IBrowserLauncher
    {
        public Task? Callback { get; private set; }

        /// <summary>
        /// The consent response's Location header carries the redirect back to the flow's loopback
        /// listener, which a plain HttpClient then requests, as a browser would.
        /// </summary>
        public async Task OpenAsync(Uri url, CancellationToken cancellationToken)
        {
            using var consent = await new HttpClient(provider, disposeHandler: false).GetAsync(url, cancellationToken);
            // The callback request is not awaited here, because SignInAsync must still be
            // listening to answer it; the test awaits Callback after sign-in returns.
            Callback = new HttpClient().GetStringAsync(consent.Headers.Location, cancellationToken);
        }
    }

    [Fact]
    public async Task SignIn_ReturnsTheRefreshTokenTheProviderIssued()
    {
        using var handler = _drive.CreateHandler();
        using var listener = new TcpLoopbackListener();
        var browser = new Browser(handler);
        // disposeHandler false leaves the handler to the using block above, so it outlives this
        // client.
        var flow = new OAuthPkceFlow(new HttpClient(handler, disposeHandler: false), listener, browser, null, TimeSpan.FromSeconds(30), CultureInfo.InvariantCulture);

        var tokens = await flow.SignInAsync(new OAuthClient(OAuthProvider.Microsoft(false), "client", null), "cloud", default);

        Assert.Equal("refresh-1", tokens.RefreshToken?.Reveal());
        // Awaiting the callback request surfaces any failure on the browser's side of the
        // redirect.
        await browser.Callback!;
    }
}
