/*
 * Checks BackupChainRules.Decide, which takes a snapshot of a database's backup history and a
 * requested backup kind. It returns the kind to take, the full that the chain rests on and the
 * reasons for any change. Entry builds history rows: ours carry the BackupTag name and
 * description, while others are named nightly with no description. In each row the first LSN is 10
 * below the last, and the finish time is the given minutes after T0. Snapshot defaults to Full
 * recovery with the server's last log LSN at 100.
 */
using VelleTor.Backup.Sql;

namespace VelleTor.Tests.Sql;

public sealed class BackupChainRulesTests
{
    private static readonly DateTime T0 = new(2024, 5, 1, 22, 0, 0);

    /// <summary>
    /// For example, Entry(11, Log, true, 100m, 30) spans LSN 90 to 100 and runs from 25 to 30
    /// minutes after T0.
    /// </summary>
    private static BackupHistoryEntry Entry(long id, BackupKind kind, bool ours, decimal lastLsn, int minutes) =>
        new(id, Guid.NewGuid(), kind, ours ? BackupTag.Name(kind) : "nightly", ours ? BackupTag.Description(Guid.NewGuid(), kind) : null,
            lastLsn - 10, lastLsn, T0.AddMinutes(minutes - 5), T0.AddMinutes(minutes), false);

    private static BackupChainSnapshot Snapshot(BackupHistoryEntry? full, BackupHistoryEntry? log = null,
        BackupHistoryEntry? foreignLog = null, decimal? serverLastLog = 100m, RecoveryModel model = RecoveryModel.Full) =>
        new() { DatabaseName = "Sales", RecoveryModel = model, LastLogBackupLsn = serverLastLog, OurLastFull = full, OurLastLog = log, LatestForeignLog = foreignLog };

    [Fact]
    public void Log_ContinuingOurChain_StaysLogAndCarriesThePreviousLsn()
    {
        var full = Entry(10, BackupKind.Full, true, 50m, 0);
        var decision = BackupChainRules.Decide(Snapshot(full, Entry(11, BackupKind.Log, true, 100m, 30)), BackupKind.Log);

        Assert.Equal(BackupKind.Log, decision.Effective);
        Assert.Equal(full.BackupSetUuid, decision.BaseFullBackupSetUuid);
        // Our last log ends at LSN 100, matching the server's last log LSN, so the chain holds and
        // 100 is carried as the previous last LSN.
        Assert.Equal(100m, decision.PreviousLogLastLsn);
        Assert.Empty(decision.Reasons);
    }

    [Fact]
    public void Log_AfterAForeignLog_EscalatesToFullNamingItsTime()
    {
        var snapshot = Snapshot(Entry(10, BackupKind.Full, true, 50m, 0), Entry(11, BackupKind.Log, true, 100m, 30),
            foreignLog: Entry(12, BackupKind.Log, false, 120m, 75));

        var decision = BackupChainRules.Decide(snapshot, BackupKind.Log);

        Assert.True(decision.IsEscalated);
        Assert.Equal(BackupKind.Full, decision.Effective);
        var reason = Assert.Single(decision.Reasons);
        Assert.Equal("SQL-2004", reason.Code);
        // The foreign log finished 75 minutes after T0, and that time is the one given in the
        // reason.
        Assert.Equal(["Sales", "2024-05-01 23:15"], reason.Args);
    }

    [Theory]
    [InlineData(120, "SQL-2017")]  // the server saw a log we did not take
    [InlineData(null, "SQL-2002")] // the log chain never started
    public void Log_WithAServerLsnOurLogDoesNotExplain_EscalatesToFull(int? serverLastLog, string code)
    {
        // Our last log ends at 100, and a server value of 120 or none does not match it, so the
        // log escalates to a full.
        var snapshot = Snapshot(Entry(10, BackupKind.Full, true, 50m, 0), Entry(11, BackupKind.Log, true, 100m, 30), serverLastLog: serverLastLog);

        var decision = BackupChainRules.Decide(snapshot, BackupKind.Log);

        Assert.Equal(BackupKind.Full, decision.Effective);
        Assert.Equal(code, Assert.Single(decision.Reasons).Code);
    }

    [Fact]
    public void Log_InSimpleRecovery_IsSkipped()
    {
        var decision = BackupChainRules.Decide(Snapshot(null, model: RecoveryModel.Simple), BackupKind.Log);

        Assert.True(decision.IsSkipped);
        Assert.Equal("SQL-2001", Assert.Single(decision.Reasons).Code);
    }

    [Fact]
    public void Differential_OnAForeignBase_EscalatesToFull()
    {
        var foreignFull = Entry(20, BackupKind.Full, false, 80m, 15);
        // The server's differential base is a foreign full taken 15 minutes after T0, not our
        // full, so a differential would not build on our chain.
        var snapshot = Snapshot(Entry(10, BackupKind.Full, true, 50m, 0)) with
        {
            DifferentialBaseGuid = foreignFull.BackupSetUuid, DifferentialBase = foreignFull,
        };

        var decision = BackupChainRules.Decide(snapshot, BackupKind.Differential);

        Assert.Equal(BackupKind.Full, decision.Effective);
        var reason = Assert.Single(decision.Reasons);
        Assert.Equal("SQL-2003", reason.Code);
        Assert.Equal(["Sales", "2024-05-01 22:15"], reason.Args);
    }
}
