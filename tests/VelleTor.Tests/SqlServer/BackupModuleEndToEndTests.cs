/*
 * Builds the backup module the way the agent does and runs its jobs through a JobRuntime backed by
 * a SQLite result store. BackupOptions is serialized to a JSON config section, services are
 * created with an in-memory secret lookup, and the jobs come from BackupModule.GetJobs. Start must
 * run before RunAsync, and each agent gets its own folder per database, so results, target files
 * and manifests of different tests don't mix. The tests check that full, differential and log
 * backups reach the local target's manifest, and that the restore test and startup cleanup report
 * and tidy up.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core.Config;
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;
using VelleTor.Core.Security;
using VelleTor.Modules.Backup;

namespace VelleTor.Tests.SqlServer;

/// <summary>The backup module's jobs, as the agent builds them from its config, against the SQL Server stand-in.</summary>
public sealed class BackupModuleEndToEndTests(SqlServerStandInFixture sql) : IClassFixture<SqlServerStandInFixture>
{
    private sealed record Agent(IReadOnlyList<JobDefinition> Jobs, JobRuntime Runtime, string Target);

    private Agent Start(string db, string? root = null)
    {
        // Defaults to a folder named after the database under the fixture's temp folder;
        // results.db and the target folder both live under it.
        root ??= Directory.CreateDirectory(Path.Combine(sql.Folder, "agent-" + db)).FullName;
        var target = Path.Combine(root, "target");
        // Keyed by the secret names the options refer to. The master key is 32 random bytes,
        // Base64-encoded and new for each agent.
        var secrets = new Dictionary<string, string>
        {
            [BackupOptions.MasterKeySecretName] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            [BackupOptions.SqlPasswordSecretName] = "St4nd-in!",
        };
        var options = new BackupOptions
        {
            Enabled = true,
            Connection = new SqlConnectionOptions
            {
                Server = $"127.0.0.1,{sql.Server.Port}", Authentication = SqlAuthMode.Sql, UserName = "sa",
                PasswordSecretName = BackupOptions.SqlPasswordSecretName,
            },
            Targets = [new TargetOptions { Id = "local", Type = TargetType.Local, Path = target }],
            Jobs = [.. new[] { ("full", JobKind.Full), ("diff", JobKind.Differential), ("log", JobKind.Log), ("rt", JobKind.RestoreTest) }
                .Select(j => new BackupJobOptions
                {
                    Id = j.Item1, Name = j.Item1, Kind = j.Item2,
                    Databases = new DatabaseSelection { AllUserDatabases = false, Include = [db] },
                })],
        };
        // GetJobs takes a JSON section, so the options go through JsonDefaults.Options just as a
        // config file would.
        var section = (JsonObject)JsonSerializer.SerializeToNode(options, JsonDefaults.Options)!;
        var services = BackupServices.Create(new AgentPaths(root), name => new Secret(secrets[name]));
        var runtime = new JobRuntime(new SqliteResultStore(Path.Combine(root, "results.db")), new MessageCatalog(),
            new LockManager(), TimeProvider.System, () => MessageCatalog.DefaultCulture, NullLogger.Instance);
        return new Agent(new BackupModule(services).GetJobs(section), runtime, target);
    }

    /// <summary>Runs one job as the scheduler does for a manual run.</summary>
    private static async Task<IReadOnlyList<JobResult>> RunAsync(Agent agent, string job, string? database = null)
    {
        // When a database is given, it becomes the run's only parameter, under the key database;
        // otherwise the run has no parameters.
        var context = new JobContext(agent.Runtime, BackupModule.ModuleId, job, DateTimeOffset.UtcNow,
            database is null ? null : new Dictionary<string, string> { ["database"] = database }, RunTrigger.Manual);
        // Begin, execute and complete run in that order, as a manual run does. Results holds
        // whatever the job reported in between, which can be empty.
        await context.BeginExecutionAsync();
        await agent.Jobs.Single(j => j.Name == job).Job.ExecuteAsync(context, CancellationToken.None);
        await context.CompleteExecutionAsync(cancelled: false);
        return context.Results;
    }

    [Fact]
    public async Task FullDiffAndLog_LandInTheLocalTarget_AndTheRestoreTestPasses()
    {
        var db = sql.CreateDatabase("Shop", orders: 3);
        var agent = Start(db);

        var full = Assert.Single(await RunAsync(agent, "full"));
        sql.AddOrders(db, 2);
        var diff = Assert.Single(await RunAsync(agent, "diff", db));
        sql.AddOrders(db, 1);
        var log = Assert.Single(await RunAsync(agent, "log"));
        // watchdog is not one of the four configured jobs, yet Single finds a job of that name in
        // GetJobs' list. Here it must report nothing.
        var watchdog = await RunAsync(agent, "watchdog");
        var test = Assert.Single(await RunAsync(agent, "rt"));

        Assert.Equal([("BKP-2001", JobStatus.Success), ("BKP-2002", JobStatus.Success), ("BKP-2003", JobStatus.Success)],
            new[] { full, diff, log }.Select(r => (r.MessageCode, r.Status)));
        var manifest = BackupManifest.Parse(File.ReadAllText(Path.Combine(agent.Target, TargetFiles.ManifestFileName)), "local");
        Assert.Equal([BackupFileType.Full, BackupFileType.Diff, BackupFileType.Log], manifest.Entries.Select(e => e.Type).Order());
        Assert.All(manifest.Entries, e => Assert.True(File.Exists(Path.Combine(agent.Target, e.FileName))));
        Assert.Empty(watchdog);
        // The chain of full, diff and log restored, and both tables' row counts equal those taken at backup time.
        Assert.Equal(("RST-2010", JobStatus.Success), (test.MessageCode, test.Status));
        Assert.Equal(("3", "1", "1", "2"), (test.MessageArgs[2], test.MessageArgs[3], test.MessageArgs[4], test.MessageArgs[6]));
        // After the restore test, FindLeftoversAsync finds no restore-test database left on the
        // server.
        Assert.Empty(await new SqlRestoreRunner(sql.Factory).FindLeftoversAsync());
    }

    [Fact]
    public async Task StartupCleanup_DropsTheTestDatabasesACrashedRunLeft_OncePerStart()
    {
        // Named in the restore-test pattern, so the cleanup job treats it as a leftover even
        // though no run of this agent made it.
        sql.CreateDatabase("VelleTor_Test_Gone_20260101000000", orders: 1);
        var agent = Start("Gone");

        var swept = Assert.Single(await RunAsync(agent, "startup-cleanup"));

        Assert.Equal(("RST-2001", JobStatus.Success), (swept.MessageCode, swept.Status));
        // The same runtime and job list are reused, so this second cleanup run yields no result at
        // all.
        Assert.Empty(await RunAsync(agent, "startup-cleanup"));
        Assert.Empty(await new SqlRestoreRunner(sql.Factory).FindLeftoversAsync());
    }
}
