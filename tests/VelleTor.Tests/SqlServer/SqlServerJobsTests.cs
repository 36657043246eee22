/*
 * Exercises server probing, the database catalog and the failure paths of backup, verify, restore
 * and CHECKDB against a StandInServer. Every test creates its own database and probes the server
 * first, because SqlBackupRunner takes the ServerInfo. Backups go to .bak files in the fixture
 * folder through the BackupAsync helper. The failure tests damage files on disk and check that
 * each step raises SdlException with its own message code.
 */
using VelleTor.Backup.Sql;
using VelleTor.Core;

namespace VelleTor.Tests.SqlServer;

/// <summary>009's probe and catalog, and its backup, verify, restore and CHECKDB failing, against the SQL Server stand-in
/// (the full → differential → log → restore chain is BackupModuleEndToEndTests').</summary>
public sealed class SqlServerJobsTests(SqlServerStandInFixture sql) : IClassFixture<SqlServerStandInFixture>
{
    /// <summary>
    /// Builds the backup file path in the fixture folder; the same name always gives the same path,
    /// so later steps find the file.
    /// </summary>
    private string Bak(string name) => Path.Combine(sql.Folder, name + ".bak");

    private async Task<BackupSetInfo> BackupAsync(ServerInfo server, string db, BackupKind kind, string file)
    {
        var result = await new SqlBackupRunner(sql.Factory, server).BackupAsync(
            new BackupRequest(db, kind, Bak(file), Guid.NewGuid(), UseCompression: true));
        return result.BackupSet;
    }

    [Fact]
    public async Task ProbeAndCatalog_DescribeTheServerAndItsDatabases()
    {
        var db = sql.CreateDatabase("Probe", orders: 3);

        var server = await new ServerProbe(sql.Factory).ProbeAsync();
        var databases = await new DatabaseCatalog(sql.Factory).ListAsync(server);

        Assert.True(server.IsSupported);
        Assert.True(server.SupportsBackupCompression);
        // The expected host platform follows the operating system that runs the tests.
        Assert.Equal(OperatingSystem.IsWindows() ? HostPlatform.Windows : HostPlatform.Linux, server.HostPlatform);
        var info = Assert.Single(databases, d => d.Name == db);
        Assert.Equal(RecoveryModel.Full, info.RecoveryModel);
        Assert.True(info.DataSizeBytes > 0);
        // master is listed with database id 1, so the catalog includes system databases as well as
        // user ones.
        Assert.Contains(databases, d => d.Name == "master" && d.DatabaseId == 1);
    }

    [Fact]
    public async Task LogBackupWithoutAFull_FailsAsSqlServerDoes()
    {
        var db = sql.CreateDatabase("Fresh", orders: 1);
        var server = await new ServerProbe(sql.Factory).ProbeAsync();

        var error = await Assert.ThrowsAsync<SdlException>(() => BackupAsync(server, db, BackupKind.Log, "fresh-log"));

        Assert.Equal("SQL-1106", error.UserMessage.Code);
    }

    [Fact]
    public async Task DamagedBackup_FailsVerifyAndRestore()
    {
        var db = sql.CreateDatabase("Damaged", orders: 2);
        var server = await new ServerProbe(sql.Factory).ProbeAsync();
        await BackupAsync(server, db, BackupKind.Full, "damaged");
        var bytes = File.ReadAllBytes(Bak("damaged"));
        // Flips every bit of the byte 40 positions from the end of the file, which is enough for
        // both verify and restore to reject it.
        bytes[^40] ^= 0xFF;
        File.WriteAllBytes(Bak("damaged"), bytes);
        var restore = new SqlRestoreRunner(sql.Factory);
        // The restore goes into a new database named by RestoreTestName. Its data and log files
        // are moved into the fixture folder, under the logical names db and db_log with file types
        // D and L.
        var test = RestoreTestName.Create(db, DateTime.Now);
        var moves = new List<RestoreMove> { new(db, Path.Combine(sql.Folder, test + ".mdf"), 'D', 0), new(db + "_log", Path.Combine(sql.Folder, test + ".ldf"), 'L', 0) };

        var verify = await Assert.ThrowsAsync<SdlException>(() => new SqlBackupRunner(sql.Factory, server).VerifyAsync(Bak("damaged")));
        var restoreError = await Assert.ThrowsAsync<SdlException>(() => restore.RestoreAsync(new RestoreStep(test, Bak("damaged"), BackupKind.Full, true, moves)));

        Assert.Equal("SQL-1109", verify.UserMessage.Code);
        Assert.Equal("SQL-1202", restoreError.UserMessage.Code);
    }

    [Fact]
    public async Task CorruptTestDatabase_CheckDbReportsFindings()
    {
        var db = sql.CreateDatabase("Corrupt", orders: 200);
        var server = await new ServerProbe(sql.Factory).ProbeAsync();
        await BackupAsync(server, db, BackupKind.Full, "corrupt");
        var restore = new SqlRestoreRunner(sql.Factory);
        var test = RestoreTestName.Create(db, DateTime.Now);
        var data = Path.Combine(sql.Folder, test + ".mdf");
        await restore.RestoreAsync(new RestoreStep(test, Bak("corrupt"), BackupKind.Full, true,
            [new(db, data, 'D', 0), new(db + "_log", Path.Combine(sql.Folder, test + ".ldf"), 'L', 0)]));
        using (var file = File.OpenWrite(data))
        {
            // Overwrites 64 bytes with 0x7F, starting 8 bytes into the second 4096-byte block of
            // the restored data file. Only the restored copy is damaged; the source database is
            // untouched.
            file.Position = 4096 + 8;
            file.Write(new byte[64].Select(_ => (byte)0x7F).ToArray());
        }

        // Corruption comes back as an unclean result with a finding count rather than as an
        // exception.
        var check = await restore.CheckDatabaseAsync(test);

        Assert.False(check.Clean);
        Assert.True(check.ErrorCount > 0);
    }
}
