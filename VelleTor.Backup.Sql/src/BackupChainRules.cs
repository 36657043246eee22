using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

/// <summary>The pure backup chain decision. Given a neutral snapshot it decides, without SQL and without a connection, which kind
/// of file is actually written or whether the database is skipped. In both cases it gives the reasons the user sees after the run.
/// A differential or log backup without a usable base of ours is escalated to <see cref="BackupKind.Full"/>.
/// The inspector reads the snapshot; the rules can be tested without I/O.</summary>
public static class BackupChainRules
{
    /// <summary>
    /// Pure function of the snapshot: the same snapshot and request always give the same decision,
    /// so tests need no server.
    /// </summary>
    public static BackupChainDecision Decide(BackupChainSnapshot snapshot, BackupKind requested)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var database = snapshot.DatabaseName;

        // AG secondary: only log backups go ahead; everything else is skipped.
        if (snapshot.IsAvailabilityGroupSecondary == true &&
            requested != BackupKind.Log)
        {
            return Skip(requested, new LocalizedMessage("SQL-2015", [database]));
        }

        // A requested full never escalates; NoRegularFull only records that no non-copy-only full
        // of ours exists yet.
        return requested switch
        {
            BackupKind.Full       => Full(requested) with { NoRegularFull = snapshot.OurLastFull is null },
            BackupKind.Differential => DecideDifferential(snapshot, database),
            BackupKind.Log        => DecideLog(snapshot, database),
            _ => throw new ArgumentOutOfRangeException(nameof(requested)),
        };
    }

    private static BackupChainDecision DecideDifferential(BackupChainSnapshot s, string db)
    {
        // master: always a full.
        if (s.IsMaster)
            return Full(BackupKind.Differential, new LocalizedMessage("SQL-2016", [db]));
        // No differential base on the primary data file means a differential has nothing to build
        // on, so a full is written.
        if (s.DifferentialBaseGuid is null)
            return Full(BackupKind.Differential,
                new LocalizedMessage("SQL-2005", [db]));

        // A base that exists but isn't ours (or is missing from msdb) would tie our differential
        // to someone else's full; date "?" covers the missing msdb row.
        if (s.DifferentialBase is not { IsOurs: true } baseEntry)
        {
            var date = s.DifferentialBase is null
                ? "?" : SqlIdentifier.FormatServerTime(s.DifferentialBase.Finish);
            return Full(BackupKind.Differential,
                new LocalizedMessage(
                    "SQL-2003", [db, date]));
        }

        // The base's uuid is passed on so the differential can be tied to the full it depends on.
        return new BackupChainDecision(
            BackupKind.Differential, BackupKind.Differential, [], baseEntry.BackupSetUuid);
    }

    private static BackupChainDecision DecideLog(BackupChainSnapshot s, string db)
    {
        // Simple recovery keeps no log chain, so a log backup is skipped rather than escalated.
        if (s.RecoveryModel == RecoveryModel.Simple)
            return Skip(BackupKind.Log, new LocalizedMessage("SQL-2001", [db]));

        // A null last-log LSN means the log chain has not been started, so a full is written.
        if (s.LastLogBackupLsn is null)
            return Full(
                BackupKind.Log,
                new LocalizedMessage("SQL-2002", [db]));
        if (s.OurLastFull is not { } lastFull)
            return Full(
                BackupKind.Log,
                new LocalizedMessage("SQL-2006", [db]));

        // Only a log taken after our last full counts; an older one belongs to a previous chain.
        var ourLog = s.OurLastLog is { } l && l.BackupSetId > lastFull.BackupSetId ? l : null;
        if (ourLog is not null)
        {
            // Is ours the latest log? Two signals, set id and finish: a foreign log with a higher id or a later finish breaks the chain.
            if (s.LatestForeignLog is { } late && (late.BackupSetId > ourLog.BackupSetId || late.Finish > ourLog.Finish))
                return Full(BackupKind.Log, ForeignLog(db, late));
            // The server's last log LSN must equal our log's last LSN; any difference means a log
            // was taken that this snapshot did not attribute to us.
            if (s.LastLogBackupLsn != ourLog.LastLsn)
                return Full(BackupKind.Log, new LocalizedMessage("SQL-2017", [db]));
            return new BackupChainDecision(BackupKind.Log, BackupKind.Log, [], lastFull.BackupSetUuid, ourLog.LastLsn);
        }

        // No log of ours after the full yet: a foreign log after the full breaks the chain.
        if (s.LatestForeignLog is { } foreignLog &&
            (foreignLog.BackupSetId > lastFull.BackupSetId || foreignLog.Finish > lastFull.Start))
            return Full(BackupKind.Log, ForeignLog(db, foreignLog));
        // First log after our full: chain base is the full, and no previous log LSN is passed.
        return new BackupChainDecision(BackupKind.Log, BackupKind.Log, [], lastFull.BackupSetUuid);
    }

    private static LocalizedMessage ForeignLog(string db, BackupHistoryEntry foreign) =>
        new LocalizedMessage(
            "SQL-2004",
            [db, SqlIdentifier.FormatServerTime(foreign.Finish)]);

    /// <summary>
    /// Escalation keeps the requested kind so the user can see it was asked for one kind and got a
    /// full.
    /// </summary>
    private static BackupChainDecision Full(
        BackupKind requested,
        params LocalizedMessage[] reasons) =>
        new(requested, BackupKind.Full, reasons, null);

    /// <summary>
    /// A null written kind marks the database as skipped.
    /// </summary>
    private static BackupChainDecision Skip(BackupKind requested, LocalizedMessage reason) =>
        new(requested, null, [reason], null);
}
