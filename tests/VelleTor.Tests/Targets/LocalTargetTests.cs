using VelleTor.Backup.Targets;
using VelleTor.Core.Security;

namespace VelleTor.Tests.Targets;

public sealed class LocalTargetTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velletor-targets-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// A secret lookup that throws with the requested name, so any target that asks for a secret
    /// fails the test.
    /// </summary>
    internal static Secret NoSecret(string name) => throw new InvalidOperationException(name);

    /// <summary>A clock fixed at one instant.</summary>
    internal sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    private IBackupTarget Local(string folder, TimeProvider? time = null) =>
        TargetFactory.Create(new TargetOptions { Id = "disk", Type = TargetType.Local, Path = folder }, NoSecret, time);

    [Fact]
    public async Task UploadListReadDelete_RoundTripsAFile()
    {
        var local = Path.Combine(_root, "local.bin");
        await File.WriteAllBytesAsync(local, [1, 2, 3, 4, 5]);
        var name = SdlFileName.Format("SRV", "Sales", BackupFileType.Full, DateTimeOffset.UtcNow);
        await using var target = Local(Path.Combine(_root, "store"));

        var stored = await target.UploadAsync(local, name, default);
        Assert.Equal(5, stored.SizeBytes);
        Assert.Equal([name], (await target.ListAsync(default)).Select(f => f.Name));
        await using (var read = await target.OpenReadAsync(name, default))
        {
            using var copy = new MemoryStream();
            await read.CopyToAsync(copy);
            Assert.Equal([1, 2, 3, 4, 5], copy.ToArray());
        }

        await target.DeleteAsync(name, default);
        Assert.Empty(await target.ListAsync(default));
        // After the delete, ReadTextAsync returns null rather than throwing for the missing name.
        Assert.Null(await target.ReadTextAsync(name, default));
    }

    [Fact]
    public async Task CleanupIncomplete_RemovesOnlyOwnStaleLeftovers()
    {
        var now = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
        // Three leftovers: a backup-named log file 13 hours old, a manifest partial 1 hour old,
        // and an unrelated file 30 days old.
        var old = Path.Combine(_root, SdlFileName.Format("SRV", "Sales", BackupFileType.Log, now) + ".partial");
        var fresh = Path.Combine(_root, "velletor-manifest.json.partial");
        var foreign = Path.Combine(_root, "notes.txt.partial");
        foreach (var file in new[] { old, fresh, foreign })
            await File.WriteAllTextAsync(file, "x");
        File.SetLastWriteTimeUtc(old, now.AddHours(-13).UtcDateTime);
        File.SetLastWriteTimeUtc(fresh, now.AddHours(-1).UtcDateTime);
        File.SetLastWriteTimeUtc(foreign, now.AddDays(-30).UtcDateTime);
        await using var target = Local(_root, new FixedTime(now));

        // With a 12-hour cutoff, only the 13-hour-old backup file is removed. The manifest partial
        // is too recent, and the foreign file is kept despite its age because its name is not one
        // of the target's own.
        Assert.Equal(1, await target.CleanupIncompleteAsync(TimeSpan.FromHours(12), default));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh) && File.Exists(foreign));
    }

    [Fact]
    public async Task Test_IsHealthyOnAFolder_AndUnhealthyWhereTheFolderIsAFile()
    {
        await using var good = Local(Path.Combine(_root, "store"));
        Assert.True((await good.TestAsync(default)).Healthy);
        // The health test leaves no file behind in the folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "store")));

        var file = Path.Combine(_root, "plain");
        await File.WriteAllTextAsync(file, "x");
        // A folder path under an existing plain file cannot be created, so the health test reports
        // unhealthy with a TGT-2 code.
        await using var bad = Local(Path.Combine(file, "store"));
        var health = await bad.TestAsync(default);
        Assert.False(health.Healthy);
        Assert.StartsWith("TGT-2", health.Message.Code);
    }

    [Fact]
    public void Unc_FailsWithTheLogonErrorWhereThereAreNoNetworkShares()
    {
        // On Windows the test returns early and checks nothing.
        if (OperatingSystem.IsWindows())
            return;
        var options = new TargetOptions { Id = "nas", Type = TargetType.Unc, Path = @"\\nas\backups" };
        var error = Assert.Throws<TargetException>(() => TargetFactory.Create(options, _ => new Secret("pw")));
        Assert.Equal("TGT-2004", error.UserMessage.Code);
    }
}
