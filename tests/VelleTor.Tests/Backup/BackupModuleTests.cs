/*
 * Covers the backup module. It checks which jobs GetJobs builds from a config section and how they
 * are wrapped, and the migration of a schema-one section. It also covers the license gate's
 * warning rules and the watchdog's overdue alerts. Jobs that must run use a real SqliteResultStore
 * and JobRuntime over a temp root, with a counting stub in place of the real backup.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using VelleTor.Backup.Sql;
using VelleTor.Core.Config;
using VelleTor.Core.Jobs;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;
using VelleTor.Modules.Backup;

namespace VelleTor.Tests.Backup;

public sealed class BackupModuleTests
{
    /// <summary>
    /// Each call makes a uniquely named folder under the temp path; the tests do not delete it.
    /// </summary>
    private static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "velletor-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    [Fact]
    public void GetJobs_GatesEachEnabledBackupJob_AddsRestoreTestsAndTheReservedJobs()
    {
        var root = NewRoot();
        // The second argument throws if it is ever called, so building the job list must not call
        // it.
        var module = new BackupModule(BackupServices.Create(new AgentPaths(root), _ => throw new InvalidOperationException()));
        var options = new BackupOptions
        {
            Enabled = true,
            Jobs =
            [
                new() { Id = "nightly", Name = "Nightly", Kind = JobKind.Full },
                new() { Id = "diff", Name = "Diff", Kind = JobKind.Differential, Schedule = "0 */6 * * *" },
                new() { Id = "log", Name = "Log", Kind = JobKind.Log, Enabled = false },
                new() { Id = "broken", Name = "Broken", Kind = JobKind.Full, Schedule = "every night" },
                new() { Id = "rt", Name = "Test", Kind = JobKind.RestoreTest, Schedule = "0 4 * * 0" },
            ],
        };
        // Serialising with JsonDefaults.Options gives the section the same shape the module reads.
        var section = (JsonObject)JsonSerializer.SerializeToNode(options, JsonDefaults.Options)!;

        var jobs = module.GetJobs(section);

        // "log" is dropped as disabled and "broken" because its schedule is not cron. The watchdog
        // and startup-cleanup jobs follow the configured ones.
        Assert.Equal(["nightly", "diff", "rt", "watchdog", "startup-cleanup"], jobs.Select(j => j.Name));
        var gate = Assert.IsType<LicenseGatedJob>(jobs[0].Job);
        Assert.IsType<BackupJob>(gate.Inner);
        Assert.Equal(JobWeight.Heavy, jobs[0].Weight);
        Assert.IsType<LicenseGatedJob>(jobs[1].Job);
        Assert.IsType<RestoreTestJob>(jobs[2].Job);
        Assert.IsType<WatchdogJob>(jobs[3].Job);
        Assert.True(jobs[4].RunAtStart);
        Assert.IsType<StartupCleanupJob>(jobs[4].Job);
        // The unusable schedule is reported by ValidateConfig as BKP-1014 rather than becoming a
        // job.
        Assert.Contains(module.ValidateConfig(section), m => m.Code == "BKP-1014");
    }

    [Fact]
    public void MigrateConfig_TakesASchemaOneSectionToThree()
    {
        // A schema-one section: times and days live in a schedule object, days mix a name and a
        // number, and retention sits on the target.
        var section = JsonNode.Parse("""
            {"enabled": true, "schedule": {"fullTime": "23:05", "fullDays": ["Monday", 5], "diffEnabled": false},
             "targets": [{"id": "nas", "type": "unc", "retention": {"daily": 10}}]}
            """)!.AsObject();

        var migrated = new BackupModule().MigrateConfig(section);

        Assert.Equal(3, (int)migrated["schemaVersion"]!);
        var jobs = migrated["jobs"]!.AsArray().Select(j => ((string)j!["id"]!, (string)j["kind"]!, (string)j["schedule"]!));
        // fullTime 23:05 with Monday and 5 becomes minute 5, hour 23, weekdays 1,5. Log and
        // restore-test jobs are added with these fixed schedules.
        Assert.Equal([("full", "full", "5 23 * * 1,5"), ("log", "log", "*/15 * * * *"), ("restore-test", "restoreTest", "0 4 * * 0")], jobs);
        // The target's retention moves onto the first job.
        Assert.Equal(10, (int)migrated["jobs"]![0]!["retention"]!["daily"]!);
    }

    [Fact]
    public async Task BeyondTheFreePlan_AScheduledRunWarnsOnceADay_AManualRunEachTime()
    {
        var root = NewRoot();
        var store = new SqliteResultStore(Path.Combine(root, "results.db"));
        var runtime = new JobRuntime(store, new MessageCatalog(), new LockManager(), TimeProvider.System,
            () => MessageCatalog.DefaultCulture, NullLogger.Instance);
        var inner = new CountingJob();
        var job = new BackupJobOptions { Id = "nightly", Name = "Nightly" };
        var license = new FixedLicenseProvider(LicenseState.Free);
        // With runsOnFreePlan false and a free license, the gate must never call the inner job.
        var gate = new LicenseGatedJob(inner, job, runsOnFreePlan: false, license);

        // Each run gets a fresh context, so Results holds only that run's results.
        async Task<IReadOnlyList<JobResult>> RunAsync(IJob target, RunTrigger trigger)
        {
            var context = new JobContext(runtime, BackupModule.ModuleId, job.Id, DateTimeOffset.UtcNow, null, trigger);
            await target.ExecuteAsync(context, CancellationToken.None);
            return context.Results;
        }

        var first = Assert.Single(await RunAsync(gate, RunTrigger.Scheduled));
        Assert.Equal(("LIC-2001", JobStatus.Warning), (first.MessageCode, first.Status));
        // A second scheduled run on the same day records nothing, while the manual run below warns
        // again.
        Assert.Empty(await RunAsync(gate, RunTrigger.Scheduled));
        Assert.Single(await RunAsync(gate, RunTrigger.Manual));
        Assert.Equal(0, inner.Runs);

        // With runsOnFreePlan true, the gate lets the job through even on the free plan.
        await RunAsync(new LicenseGatedJob(inner, job, runsOnFreePlan: true, license), RunTrigger.Scheduled);
        Assert.Equal(1, inner.Runs);
    }

    [Fact]
    public void Watchdog_WarnsOncePerOverdueSpell_AndNotAboutLogsInSimpleRecovery()
    {
        var now = new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);
        var state = new BackupState();
        state.For("Sales").FirstSeenUtc = now.AddDays(-10);
        state.For("Sales").LastFullUtc = now.AddHours(-27);
        state.For("Hr").FirstSeenUtc = now.AddDays(-10);
        state.For("Hr").LastFullUtc = now.AddHours(-3);
        state.For("Hr").LastLogUtc = now.AddMinutes(-61);
        WatchdogJob.WatchedDatabase[] databases =
        [
            new("Sales", RecoveryModel.Simple, FullGap: TimeSpan.FromDays(1), LogGap: TimeSpan.FromMinutes(15)),
            new("Hr", RecoveryModel.Full, FullGap: TimeSpan.FromDays(1), LogGap: TimeSpan.FromMinutes(15)),
        ];
        var options = new BackupOptions();

        // Sales' last full is 27 h old, past its limit, so it raises BKP-3003. Hr's last log is 61
        // min old, past max(60, 45) = 60 min, so it raises BKP-3004. Hr's 3 h old full is in time.
        // Sales is in simple recovery, so its logs are not checked.
        var alerts = WatchdogJob.Evaluate(state, databases, options, now, TimeZoneInfo.Utc);

        // Full limit 24 h + (26 - 24) h; log limit max(60 min, 3 × 15 min).
        Assert.Equal([("Sales", "BKP-3003"), ("Hr", "BKP-3004")], alerts.Select(a => (a.JobId, a.Message.Code)));
        // Five minutes later both databases are still overdue but already alerted, so nothing new
        // is raised.
        Assert.Empty(WatchdogJob.Evaluate(state, databases, options, now.AddMinutes(5), TimeZoneInfo.Utc));

        // A new full backup ends Sales' overdue spell and clears its flag, so a later spell raises
        // an alert again.
        state.For("Sales").LastFullUtc = now.AddHours(1);
        Assert.Empty(WatchdogJob.Evaluate(state, databases, options, now.AddHours(1), TimeZoneInfo.Utc));
        Assert.False(state.For("Sales").FullAlertSent);
    }

    /// <summary>
    /// Stands in for the backup so the test can tell whether the gate called it.
    /// </summary>
    private sealed class CountingJob : IJob
    {
        public int Runs { get; private set; }

        public Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
        {
            Runs++;
            return Task.CompletedTask;
        }
    }
}
