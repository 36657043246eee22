/*
 * Checks that the analysis module's single job does nothing under the free license. It builds
 * AnalysisServices with a source factory that counts its calls and throws. The job runs through a
 * real JobRuntime over a SQLite results store. The test then asserts that no source, result,
 * stored result, log line or scan folder was created.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VelleTor.Core.Config;
using VelleTor.Core.Jobs;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;
using VelleTor.Modules.Analysis;

namespace VelleTor.Tests.Analysis;

public class HealthScanJobTests
{
    [Fact]
    public async Task OnTheFreePlanTheScanRecordsNothing()
    {
        var root = Path.Combine(Path.GetTempPath(), "velletor-analysis-" + Guid.NewGuid().ToString("N"));
        var paths = new AgentPaths(root);
        var sourcesCreated = 0;
        // The factory raises the counter before throwing, so any attempt to scan shows up in
        // sourcesCreated even if the job catches the exception.
        var services = new AnalysisServices(paths, _ => { sourcesCreated++; throw new InvalidOperationException(); },
            new HealthScanStore(AnalysisServices.DirectoryOf(paths)), new FixedLicenseProvider(LicenseState.Free));
        var module = new AnalysisModule(services);
        var job = Assert.Single(module.GetJobs(module.CreateDefaultConfig()));
        Directory.CreateDirectory(root);
        var store = new SqliteResultStore(Path.Combine(root, "results.db"));
        var runtime = new JobRuntime(store, new MessageCatalog(), new LockManager(), TimeProvider.System,
            () => MessageCatalog.DefaultCulture, NullLogger.Instance);
        // A manual trigger, so the test covers the free plan on a run a user started, not only a
        // scheduled one.
        var context = new JobContext(runtime, AnalysisModule.ModuleId, job.Name, DateTimeOffset.UtcNow, null, RunTrigger.Manual);

        await job.Job.ExecuteAsync(context, CancellationToken.None);

        Assert.Equal(0, sourcesCreated);
        Assert.Empty(context.Results);
        Assert.Empty(await store.GetRecentResultsAsync(10));
        Assert.Empty(await store.GetLogLinesAsync(context.ExecutionId));
        // The scan store's folder must not even be created on the free plan.
        Assert.False(Directory.Exists(services.Store.Folder));
    }
}
