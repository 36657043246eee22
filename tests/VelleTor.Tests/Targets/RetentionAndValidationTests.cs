/*
 * Tests RetentionPlanner's choice of files to delete and manifest entries to prune. It also tests
 * TargetOptionsValidator's refusal of SFTP without a host key and of UNC paths without a share.
 * All entries belong to one server and database, their times are fixed relative to Now, and
 * planning runs in UTC.
 */
using VelleTor.Backup.Targets;

namespace VelleTor.Tests.Targets;

public sealed class RetentionAndValidationTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

    private static ManifestEntry Entry(BackupFileType type, DateTimeOffset created, bool copyOnly = false, string? baseFull = null) => new()
    {
        FileName = SdlFileName.Format("SRV", "Sales", type, created),
        Server = "SRV", Database = "Sales", Type = type, CreatedUtc = created, JobId = "nightly",
        CopyOnly = copyOnly, BaseFullFileName = baseFull,
    };

    /// <summary>
    /// Entries in gone are in the manifest but not among the listed file names, so the planner sees
    /// their files as missing from the target.
    /// </summary>
    private static RetentionPlan Plan(RetentionPolicy policy, ManifestEntry[] entries, params ManifestEntry[] gone) =>
        RetentionPlanner.Plan(entries.Concat(gone), entries.Select(e => e.FileName), policy, Now, TimeZoneInfo.Utc);

    [Fact]
    public void Planner_AgesFullsOutOfTheWindow_WithTheirLogs_AndPrunesOldMissingEntries()
    {
        var oldFull = Entry(BackupFileType.Full, Now.AddDays(-9));
        var oldLog = Entry(BackupFileType.Log, Now.AddDays(-9).AddHours(1));
        var yesterday = Entry(BackupFileType.Full, Now.AddDays(-1));
        var today = Entry(BackupFileType.Full, Now.AddHours(-2));
        var log = Entry(BackupFileType.Log, Now.AddHours(-1));
        var missing = Entry(BackupFileType.Full, Now.AddDays(-40));

        // With two daily fulls kept, yesterday's and today's fulls stay. The 9-day-old full and
        // the log after it are deleted, and the 40-day-old entry with a missing file is pruned
        // from the manifest instead of being deleted.
        var plan = Plan(new RetentionPolicy { Daily = 2, Weekly = 0, Monthly = 0 }, [oldFull, oldLog, yesterday, today, log], missing);

        Assert.Equal(
            [(oldFull.FileName, RetentionReason.FullOutsidePolicy), (oldLog.FileName, RetentionReason.OutsideWindow)],
            plan.Delete.Select(d => (d.FileName, d.Reason)));
        Assert.Equal([missing.FileName], plan.PruneFromManifest);
    }

    [Fact]
    public void Planner_KeepsTheNewestRealFullAndItsDiff_WhenACopyOnlyFullIsNewer()
    {
        var full = Entry(BackupFileType.Full, Now.AddDays(-9));
        var diff = Entry(BackupFileType.Diff, Now.AddDays(-5), baseFull: full.FileName);
        var copy = Entry(BackupFileType.Full, Now.AddHours(-2), copyOnly: true);

        // Daily is 1, but the newest full is copy-only, so the older real full and the diff based
        // on it are both kept and nothing is deleted.
        Assert.Empty(Plan(new RetentionPolicy { Daily = 1, Weekly = 0, Monthly = 0 }, [full, diff, copy]).Delete);
    }

    [Fact]
    public void Validator_RefusesSftpWithoutHostKey()
    {
        var errors = TargetOptionsValidator.Validate(new TargetOptions
        {
            Id = "box", Type = TargetType.Sftp, Host = "127.0.0.1", UserName = "backup", PasswordSecretName = "box.pw",
        });
        Assert.Equal(TargetsMessages.HostKeyMissing, Assert.Single(errors).Code);
    }

    [Fact]
    public void Validator_RefusesAUncPathWithoutAShare()
    {
        var errors = TargetOptionsValidator.Validate(new TargetOptions { Id = "nas", Type = TargetType.Unc, Path = @"\\nas" });
        Assert.Equal(TargetsMessages.UncPathInvalid, Assert.Single(errors).Code);
    }
}
