using VelleTor.Core.Jobs;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;

namespace VelleTor.Modules.Backup;

/// <summary>Per-job gate on the Jobs setting: a backup beyond the license's job cap wraps here
/// and stays scheduled but does nothing — with one notice per scheduled day (manual runs always
/// report). A job that runs on the free plan keeps running regardless.</summary>
internal sealed class LicenseGatedJob(
    IJob inner, BackupJobOptions job, bool runsOnFreePlan, ILicenseProvider license) : IJob
{
    /// <summary>The wrapped backup job — exposed so tests pin the Host wiring's exact shape.</summary>
    public IJob Inner => inner;

    /// <summary>
    /// The job is allowed to run when it is on the free plan, when there is no license provider, or
    /// when free limits don't apply to "backup". In every other case it only warns.
    /// </summary>
    public Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
        => runsOnFreePlan || license is null || !license.Current.FreeLimitsApply("backup")
            ? inner.ExecuteAsync(context, cancellationToken)
            : WarnAsync(context, cancellationToken);

    private async Task WarnAsync(JobContext context, CancellationToken cancellationToken)
    {
        // Only scheduled runs are deduplicated per day; a manual run always records a fresh
        // warning.
        if (context.Trigger == RunTrigger.Scheduled &&
            await WarnedTodayAsync(context, cancellationToken).ConfigureAwait(false)) return;
        await context.RunWorkAsync(null, (_, _) => Task.FromResult(
            JobOutcome.Warning(new LocalizedMessage("LIC-2001", job.Name))),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>True when today's schedule slot already has a <c>LIC-2001</c> Warning. Matched by
    /// SLOT (local calendar day), not by history entry: a run — manual or failed — leaves an entry
    /// stamped now, and the next day's slot must warn again.</summary>
    private async Task<bool> WarnedTodayAsync(JobContext context, CancellationToken cancellationToken)
    {
        // Only the most recent Warning is checked, so a newer warning with a different code lets
        // the next scheduled run warn again.
        var last = await context.Store.GetLastResultAsync(
            "backup", job.Id, null, JobStatus.Warning, cancellationToken).ConfigureAwait(false);
        if (last is null || !string.Equals(last.MessageCode, "LIC-2001", StringComparison.Ordinal))
            return false;
        var zone = context.Clock.LocalTimeZone;
        // Both dates are taken in the clock's local zone, so a warning recorded at 23:30 local
        // does not suppress the slot at 00:10 the next day.
        return TimeZoneInfo.ConvertTime(last.StartedUtc, zone).Date
               == context.Clock.GetLocalNow().Date;
    }
}
