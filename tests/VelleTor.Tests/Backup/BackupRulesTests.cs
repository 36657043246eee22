/*
 * Tests pure backup rules without a server. ScheduleSpec must round-trip cron strings.
 * RestoreChainPlanner picks a restore chain from manifest entries. RowCountPolicy compares a
 * backup's row counts with a restored database's counts.
 */
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Modules.Backup;

namespace VelleTor.Tests.Backup;

public sealed class BackupRulesTests
{
    [Theory]
    [InlineData("30 2 * * *")]
    [InlineData("0 23 * * 1,5")]
    [InlineData("15 3 L * *")]
    [InlineData("*/15 * * * *")]
    [InlineData("10 */6 * * *")]
    public void ScheduleSpec_ReadsBackTheCronItWrites(string cron)
    {
        // Each pattern must parse and write back the identical string, and that string must pass
        // IsValidCron.
        Assert.True(ScheduleSpec.TryParse(cron, out var spec));
        Assert.Equal(cron, spec!.ToCron());
        Assert.True(ScheduleSpec.IsValidCron(spec.ToCron()));
    }

    [Fact]
    public void ScheduleSpec_EveryWeekdayIsDaily()
    {
        // All seven days make the weekly spec collapse to daily, and 01:05 becomes "5 1 * * *".
        var spec = ScheduleSpec.Weekly(Enum.GetValues<DayOfWeek>(), new TimeOnly(1, 5));

        Assert.Equal(SchedulePattern.Daily, spec.Pattern);
        Assert.Equal("5 1 * * *", spec.ToCron());
    }

    [Fact]
    public void ChainPlanner_TakesTheNewestRegularFull_ItsDiff_AndTheLogsUpToTheGap()
    {
        var day = new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);
        ManifestEntry Entry(string name, BackupFileType type, int hours, string first, string last,
            string? baseFull = null, bool copyOnly = false, string database = "Sales") => new()
        {
            FileName = name, Server = "SRV", Database = database, Type = type, CreatedUtc = day.AddHours(hours),
            FirstLsn = first, LastLsn = last, BaseFullFileName = baseFull, CopyOnly = copyOnly,
        };
        // f3 is the newest full but copy-only, so f2 (LSN 300–400) is the base. d1 is based on f2,
        // and l1 starts at 440, before d1's end of 450. l2 goes on from 500. l3 starts at 650
        // while l2 ended at 600, so the chain stops at l2. x1 belongs to another database.
        ManifestEntry[] entries =
        [
            Entry("f1", BackupFileType.Full, 0, "100", "200"),
            Entry("f2", BackupFileType.Full, 24, "300", "400"),
            Entry("f3", BackupFileType.Full, 48, "900", "950", copyOnly: true),
            Entry("d1", BackupFileType.Diff, 30, "300", "450", baseFull: "f2"),
            Entry("l1", BackupFileType.Log, 31, "440", "500"),
            Entry("l2", BackupFileType.Log, 32, "500", "600"),
            Entry("l3", BackupFileType.Log, 33, "650", "700"),
            Entry("l4", BackupFileType.Log, 34, "700", "800"),
            Entry("x1", BackupFileType.Full, 60, "1", "2", database: "Hr"),
        ];

        var plan = RestoreChainPlanner.Plan(entries, "SRV", "Sales");

        Assert.Equal(["f2", "d1", "l1", "l2"], plan.Files.Select(f => f.FileName));
        Assert.Equal(new RestoreChainGap("l2", 2), plan.Gap);
        Assert.Equal("l2", plan.Last!.FileName);
    }

    [Fact]
    public void RowCountPolicy_MissingOutranksDifferent_AndPartialCountsAreNotCompared()
    {
        // Builds a snapshot of dbo tables; the flag says whether the counts are complete.
        RowCountSnapshot Counts(bool complete, params (string Table, long Rows)[] tables) =>
            new([.. tables.Select(t => new TableRowCount("dbo", t.Table, t.Rows))], complete);
        var backup = Counts(true, ("A", 1), ("B", 2), ("C", 3));

        // A matches, B differs (2 vs 5) and C is missing. The kind is MissingTable, yet both lists
        // are filled.
        var missing = RowCountPolicy.Evaluate(backup, Counts(true, ("A", 1), ("B", 5)));
        Assert.Equal(RowCountVerdictKind.MissingTable, missing.Kind);
        Assert.Equal(("C", "B"), (Assert.Single(missing.Missing).Table, Assert.Single(missing.Differences).Table));
        Assert.Equal(RowCountVerdictKind.Equal, RowCountPolicy.Evaluate(backup, backup).Kind);
        // An incomplete snapshot on either side is not compared. A missing backup snapshot gives
        // SnapshotMissing.
        Assert.Equal(RowCountVerdictKind.NotComparable, RowCountPolicy.Evaluate(backup, Counts(false, ("A", 1))).Kind);
        Assert.Equal(RowCountVerdictKind.SnapshotMissing, RowCountPolicy.Evaluate(null, backup).Kind);
    }
}
