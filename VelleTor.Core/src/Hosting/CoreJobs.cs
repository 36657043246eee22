using VelleTor.Core.Jobs;
using VelleTor.Core.Notifications;
using VelleTor.Core.Scheduling;

namespace VelleTor.Core.Hosting;

/// <summary>Scheduling entries owned by the core module. They exist only when notifications
/// are enabled.</summary>
public static class CoreJobs
{
    /// <summary>The module identifier used for scheduling and run evidence.</summary>
    public const string ModuleId = "core";

    /// <summary>Returns the jobs the core module contributes: the mail-queue worker, and the
    /// daily summary when a time is configured. Empty when notifications are disabled.</summary>
    public static IReadOnlyList<ScheduledJob> Create(NotificationOptions options, EmailComposer composer)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!options.Enabled)
        {
            return [];
        }

        // Runs every five minutes. Missed runs are skipped rather than caught up, because the next
        // run flushes the same outbox.
        var jobs = new List<ScheduledJob>
        {
            new(ModuleId, new JobDefinition("mail-retry", "*/5 * * * *", new OutboxFlushJob())
            {
                MissedRun = MissedRunPolicy.Skip,
            }),
        };

        // A time that is blank or fails to parse adds no summary job. The mail worker is still
        // scheduled.
        if (!string.IsNullOrWhiteSpace(options.DailySummaryTime) &&
            NotificationOptions.TryParseTime(options.DailySummaryTime, out var time))
        {
            // Minute comes first in cron order, e.g. a time of 07:30 gives "30 7 * * *". Invariant
            // formatting keeps the digits culture-neutral.
            var cron = FormattableString.Invariant($"{time.Minute} {time.Hour} * * *");
            jobs.Add(new ScheduledJob(ModuleId, new JobDefinition("daily-summary", cron, new DailySummaryJob(composer))));
        }

        return jobs;
    }

    /// <summary>Flushes the notifier's outbox.</summary>
    private sealed class OutboxFlushJob : IJob
    {
        public Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
            => context.Notifier.FlushAsync(cancellationToken);
    }

    /// <summary>Composes the summary of the last day's results from the other modules and
    /// sends it.</summary>
    private sealed class DailySummaryJob(EmailComposer composer) : IJob
    {
        public async Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
        {
            var now = context.Clock.GetUtcNow();
            // This is a rolling 24-hour window from now, not the previous calendar day. For
            // example, a run at 08:00 UTC covers results since 08:00 UTC the day before.
            var from = now.AddDays(-1);

            var all = await context.Store.GetResultsSinceAsync(from, cancellationToken).ConfigureAwait(false);
            // Results recorded by the core module itself are left out, so the summary lists only
            // the other modules.
            var own = all.Where(r => !string.Equals(r.Module, ModuleId, StringComparison.Ordinal)).ToList();

            await context.Notifier.SendAsync(composer.DailySummary(own, now), cancellationToken).ConfigureAwait(false);
        }
    }
}
