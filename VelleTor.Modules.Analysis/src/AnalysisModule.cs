using System.Collections.Generic;
using System.Resources;
using Cronos;
using Microsoft.Data.SqlClient;
using VelleTor.Core;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;
using VelleTor.Core.Jobs;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Modules;

namespace VelleTor.Modules.Analysis;

/// <summary>
/// Live health analysis — a scheduled, read-only inspection of a SQL Server instance,
/// recording findings by priority and code.
/// </summary>
public sealed class AnalysisModule : ModuleBase<AnalysisOptions>
{
    public const string ModuleId = "analysis";
    public const string ScanJob = "scan";

    /// <summary>
    /// Whether the cron expression can be parsed by this module's scheduler.
    /// </summary>
    internal static bool IsValidSchedule(string cron)
    {
        // A null, empty or blank expression is rejected here, before the parser sees it.
        if (string.IsNullOrWhiteSpace(cron))
        {
            return false;
        }
        try
        {
            // Parse with no format flags accepts only the five-field form, so a six-field
            // expression with seconds is reported as invalid.
            CronExpression.Parse(cron);
            return true;
        }
        catch (CronFormatException)
        {
            return false;
        }
    }

    private readonly AnalysisServices _services;

    /// <summary>
    /// Leaves _services null; job creation and uploads then fall back to AnalysisServices.Default.
    /// </summary>
    public AnalysisModule()
    {
    }

    public AnalysisModule(AnalysisServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
    }

    public override string Id => ModuleId;

    public override int ConfigSchemaVersion => 1;

    /// <summary>
    /// The analysis module's own messages, keyed by their code prefix.
    /// </summary>
    public override IReadOnlyDictionary<string, ResourceManager> MessageSources { get; } =
        new Dictionary<string, ResourceManager>(StringComparer.Ordinal)
        {
            ["ANL"] = AnalysisMessages.Resources,
        };

    public override ICloudCommandResolver CloudCommandResolver { get; } = new AnalysisCloudCommands();

    /// <summary>
    /// Publishes the health-scan history for central retrieval; created on first use.
    /// </summary>
    private ICloudUploadSource? _uploads;

    /// <summary>
    /// The store is resolved through a delegate on each call, so the upload source can be built
    /// before AnalysisServices.Default is ever touched.
    /// </summary>
    public override ICloudUploadSource? CloudUploadSource =>
        _uploads ??= new AnalysisCloudUploads(() => (_services ?? AnalysisServices.Default).Store);

    /// <summary>
    /// Off until an operator points it at a real server.
    /// </summary>
    protected override AnalysisOptions CreateDefaultOptions() => new() { Enabled = false };

    protected override IReadOnlyList<LocalizedMessage> Validate(AnalysisOptions options)
    {
        var issues = new List<LocalizedMessage>();
        try
        {
            // A connection problem arrives as an SdlException and becomes one message; the
            // schedule check still runs after it, so both problems can be reported together.
            AnalysisConnectionFactory.Validate(options.Connection);
        }
        catch (SdlException ex)
        {
            issues.Add(ex.UserMessage);
        }
        if (!IsValidSchedule(options.Schedule))
        {
            // A null schedule is passed as an empty string so the message always has a value to
            // insert.
            issues.Add(new LocalizedMessage("ANL-1002", new[] { options.Schedule ?? string.Empty }));
        }
        return issues;
    }

    protected override IReadOnlyList<JobDefinition> GetJobs(AnalysisOptions options) =>
    [
        new JobDefinition(
            ScanJob,
            options.Schedule,
            new HealthScanJob(options, _services ?? AnalysisServices.Default))
        {
            Weight = JobWeight.Light,
            MissedRun = MissedRunPolicy.Skip,
            RecordEmptyRuns = false,
        },
    ];
}
