/*
 * Runs the analysis module's health scan twice, once before and once after a full backup, a log
 * backup and a CHECKDB of one fresh database, and compares the two scans. The first scan must flag
 * the never-backed-up database red. The second must show no red finding for it, must report the
 * full backup's path and a recent time, and must list no BACKUP statement among slow queries.
 */
using VelleTor.Backup.Sql;
using VelleTor.Core.Config;
using VelleTor.Core.Security;
using VelleTor.Modules.Analysis;

namespace VelleTor.Tests.SqlServer;

/// <summary>001's health scan, its source made as AnalysisServices wires it, against the SQL Server stand-in.</summary>
public sealed class HealthScanTests(SqlServerStandInFixture sql) : IClassFixture<SqlServerStandInFixture>
{
    [Fact]
    public async Task NeverBackedUp_IsRed_BackedUpAndChecked_HasNoRedFinding()
    {
        var db = sql.CreateDatabase("Health", orders: 2);
        var options = new AnalysisOptions
        {
            Connection = { Server = $"127.0.0.1,{sql.Server.Port}", UserName = "sa", PasswordSecretName = AnalysisOptions.SqlPasswordSecretName },
            ExcludeDatabases = ["master", "msdb"],
        };
        // The secret lookup ignores the name and always returns the fixture's password.
        var services = AnalysisServices.Create(new AgentPaths(Path.Combine(sql.Folder, "agent")), _ => new Secret(SqlServerStandInFixture.Password));
        // Each scan creates a new source from the same options.
        Task<HealthScan> ScanAsync() => services.CreateSource(options).ScanAsync(options, DateTimeOffset.UtcNow, CancellationToken.None);

        var before = await ScanAsync();
        // SqlBackupRunner needs the probed ServerInfo, so the probe runs first.
        var runner = new SqlBackupRunner(sql.Factory, await new ServerProbe(sql.Factory).ProbeAsync());
        var bak = Path.Combine(sql.Folder, "health.bak");
        await runner.BackupAsync(new BackupRequest(db, BackupKind.Full, bak, Guid.NewGuid(), UseCompression: true));
        // The log backup comes after the full; without a full, a log backup fails with SQL-1106,
        // as SqlServerJobsTests shows.
        await runner.BackupAsync(new BackupRequest(db, BackupKind.Log, Path.Combine(sql.Folder, "health.trn"), Guid.NewGuid(), UseCompression: true));
        // The DBA's CHECKDB, through 009's runner of long commands: its own guarded entry (SqlRestoreRunner.CheckDatabaseAsync) checks restore-test databases only.
        await SqlLongCommand.RunAsync(sql.Factory, RestoreCommands.CheckDb, new SqlErrorContext(SqlOperation.CheckDb, sql.Factory.Server, db), null,
            command => command.AddName("@db", db), CancellationToken.None);
        var after = await ScanAsync();

        Assert.Equal(HealthLevel.Red, before.Level);
        Assert.Contains(before.Findings, f => f is { Code: AnalysisMessages.NeverFullBackup, Priority: FindingPriority.Red, Database: "Health" });
        Assert.DoesNotContain(after.Findings, f => f.Database == db && f.Priority == FindingPriority.Red);
        var scanned = Assert.Single(after.Databases);
        Assert.Equal(bak, scanned.BackupPath);
        // The last full backup's time must fall between one minute before and one second after the
        // scan time.
        Assert.InRange(scanned.LastFullBackup!.Value, after.ScannedUtc.AddMinutes(-1), after.ScannedUtc.AddSeconds(1));
        // The backups ran in master, which is excluded.
        Assert.DoesNotContain(after.SlowQueries, q => q.QueryText.StartsWith("BACKUP"));
    }
}
