using System.Globalization;
using System.Resources;
using System.Text.Json.Nodes;
using VelleTor.Backup.Packaging;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core;
using VelleTor.Core.Cloud;
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;
using VelleTor.Core.Modules;

namespace VelleTor.Modules.Backup;

/// <summary>
/// SQL Server backup: scheduled full, differential and log backups packed into encrypted .sdlb
/// files and sent to the configured targets, restore tests of those backups, and the watchdog over
/// both.
/// </summary>
public sealed class BackupModule : ModuleBase<BackupOptions>
{
    public const string ModuleId = "backup";

    /// <summary>The module's own jobs; <see cref="BackupJobOptions.IsValidId"/> keeps configured jobs off these ids.</summary>
    public const string WatchdogJobId = "watchdog";

    public const string StartupCleanupJobId = "startup-cleanup";

    private readonly BackupServices? _services;
    private readonly BackupCloudMapper _mapper = new();

    /// <summary>
    /// Leaves _services null; job creation then falls back to BackupServices.Default.
    /// </summary>
    public BackupModule()
    {
        CloudCommandResolver = new BackupCloudCommands(MigrateConfig);
    }

    public BackupModule(BackupServices services)
        : this()
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
    }

    public override string Id => ModuleId;

    public override int ConfigSchemaVersion => 3;

    /// <summary>
    /// The backup module's own messages, and those of the SQL, targets and packaging libraries,
    /// which its runs report with.
    /// </summary>
    public override IReadOnlyDictionary<string, ResourceManager> MessageSources { get; } =
        new Dictionary<string, ResourceManager>(StringComparer.Ordinal)
        {
            [BackupMessages.Prefix] = BackupMessages.Resources,
            [RestoreTestMessages.Prefix] = RestoreTestMessages.Resources,
            ["SQL"] = SqlMessages.Resources,
            [TargetsMessages.Prefix] = TargetsMessages.Resources,
            [PackagingMessages.Prefix] = PackagingMessages.Resources,
        };

    public override ICloudRunMapper CloudRunMapper => _mapper;

    public override ICloudCommandResolver CloudCommandResolver { get; }

    /// <summary>
    /// Off until an operator points it at a real server and its targets.
    /// </summary>
    protected override BackupOptions CreateDefaultOptions() => new() { Enabled = false };

    /// <summary>The schema steps 1→2 and 2→3 of <see cref="BackupConfigMigration"/>, in the operator's language.</summary>
    protected override JsonObject Migrate(JsonObject section, int fromVersion) => fromVersion switch
    {
        1 => BackupConfigMigration.FromVersion1(section, CultureInfo.CurrentUICulture),
        2 => BackupConfigMigration.FromVersion2(section, CultureInfo.CurrentUICulture),
        _ => section,
    };

    /// <summary>
    /// The connection, then each job by <see cref="BackupJobRules.Errors"/>, then ids and names
    /// used twice.
    /// </summary>
    protected override IReadOnlyList<LocalizedMessage> Validate(BackupOptions options)
    {
        var issues = new List<LocalizedMessage>();
        try
        {
            SqlConnectionFactory.Validate(options.Connection);
        }
        catch (SdlException ex)
        {
            issues.Add(ex.UserMessage);
        }

        var jobs = options.Jobs.Where(j => j is not null).ToList();
        foreach (var job in jobs)
            issues.AddRange(BackupJobRules.Errors(options, job));
        foreach (var id in jobs.GroupBy(j => j.Id, StringComparer.Ordinal).Where(g => g.Count() > 1))
            issues.Add(new LocalizedMessage("BKP-1009", id.Key));
        foreach (var name in jobs.Where(j => !string.IsNullOrWhiteSpace(j.Name))
                     .GroupBy(j => j.Name.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            issues.Add(new LocalizedMessage("BKP-1011", name.Key));
        return issues;
    }

    /// <summary>
    /// Each enabled job that passes <see cref="BackupJobRules.Errors"/>: a full, differential or
    /// log job as a <see cref="BackupJob"/> behind the free plan's gate, a restore test as a
    /// <see cref="RestoreTestJob"/>; then the module's watchdog and start-up sweep.
    /// </summary>
    protected override IReadOnlyList<JobDefinition> GetJobs(BackupOptions options)
    {
        var services = _services ?? BackupServices.Default;
        _mapper.Update(options);
        services.OAuth = options.OAuth;

        var enabled = options.Jobs
            .Where(j => j is { Enabled: true } && BackupJobRules.Errors(options, j).Count == 0)
            .GroupBy(j => j.Id, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();
        // The protected set only shrinks to the backup jobs still enabled.
        services.ProtectedJobs?.Sync(enabled.Where(j => j.Kind.IsBackup()).Select(j => j.Id));
        var freePlan = BackupJobRules.FreePlanJobIds(options, services.ProtectedJobs?.Ids);

        var jobs = new List<JobDefinition>();
        foreach (var job in enabled)
        {
            IJob work = job.Kind.IsBackup()
                ? new LicenseGatedJob(new BackupJob(options, job, services), job, freePlan.Contains(job.Id),
                    services.License!)
                : new RestoreTestJob(options, job, services);
            jobs.Add(new JobDefinition(job.Id, job.Schedule, work) { Weight = JobWeight.Heavy });
        }

        jobs.Add(new JobDefinition(WatchdogJobId, "*/15 * * * *", new WatchdogJob(options, services))
        {
            MissedRun = MissedRunPolicy.Skip,
        });
        // Runs at start; until a sweep has succeeded, the hourly slot tries again.
        jobs.Add(new JobDefinition(StartupCleanupJobId, "0 * * * *", new StartupCleanupJob(options, services))
        {
            MissedRun = MissedRunPolicy.Skip,
            RunAtStart = true,
        });
        return jobs;
    }
}
