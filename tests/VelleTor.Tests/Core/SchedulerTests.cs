/*
 * Checks JobScheduler in three cases: a trigger-inbox request runs its job and is answered, a
 * request for an unknown job is refused without running anything, and a due cron slot runs once
 * while a throwing job is recorded as failed. Create wires one ScheduledJob (module test, job
 * echo) to a JobRuntime over a SQLite result store and a TriggerInbox in the test folder, with UTC
 * as the schedule time zone. Each test calls InitializeAsync, then RunDueAsync, then
 * WaitForRunningAsync, so the started job has finished before results are read.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;
using VelleTor.Core.Scheduling;

namespace VelleTor.Tests.Core;

public sealed class SchedulerTests
{
    /// <summary>
    /// Counts its runs and throws the given exception if there is one; otherwise it reports success
    /// for the subject taken from the db parameter, which may be absent.
    /// </summary>
    private sealed class EchoJob(Exception? failure = null) : IJob
    {
        public int Runs;

        public async Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
        {
            // Interlocked keeps the count correct if the scheduler runs the job on another thread.
            Interlocked.Increment(ref Runs);
            if (failure is not null)
                throw failure;
            context.Parameters.TryGetValue("db", out var db);
            await context.RunWorkAsync(db, (_, _) => Task.FromResult(JobOutcome.Success(new LocalizedMessage("CORE-0001"))),
                cancellationToken);
        }
    }

    private static (JobScheduler Scheduler, TriggerInbox Inbox, SqliteResultStore Store) Create(
        CoreTestFolder folder, string schedule, IJob job)
    {
        var store = new SqliteResultStore(folder.File("results.db"));
        var runtime = new JobRuntime(store, new MessageCatalog(), new LockManager(), TimeProvider.System,
            () => MessageCatalog.DefaultCulture, NullLogger.Instance);
        var inbox = new TriggerInbox(folder.File("triggers"));
        var scheduler = new JobScheduler(runtime, [new ScheduledJob("test", new JobDefinition("echo", schedule, job))],
            TimeZoneInfo.Utc, inbox);
        return (scheduler, inbox, store);
    }

    [Fact]
    public async Task Request_RunsTheJob_AndIsAnswered()
    {
        using var folder = new CoreTestFolder();
        var job = new EchoJob();
        // The schedule 0 0 1 1 * fires only at midnight on 1 January, so the run here is driven by
        // the inbox request.
        var (scheduler, inbox, _) = Create(folder, "0 0 1 1 *", job);
        await scheduler.InitializeAsync(CancellationToken.None);
        var id = inbox.Enqueue("test", "echo", new Dictionary<string, string> { ["db"] = "Sales" }, DateTimeOffset.UtcNow, "tester");

        await scheduler.RunDueAsync(DateTimeOffset.UtcNow, CancellationToken.None);
        await scheduler.WaitForRunningAsync();

        var answer = inbox.TryTakeResponse(id);
        Assert.NotNull(answer);
        Assert.True(answer.Accepted);
        var item = Assert.Single(answer.Results);
        Assert.Equal(("Sales", JobStatus.Success), (item.Subject, item.Status));
        Assert.NotNull(item.RunId);
    }

    [Fact]
    public async Task Request_ForUnknownJob_IsRefusedWithCore1010()
    {
        using var folder = new CoreTestFolder();
        var job = new EchoJob();
        var (scheduler, inbox, _) = Create(folder, "0 0 1 1 *", job);
        await scheduler.InitializeAsync(CancellationToken.None);
        var id = inbox.Enqueue("test", "nope", new Dictionary<string, string>(), DateTimeOffset.UtcNow);

        await scheduler.RunDueAsync(DateTimeOffset.UtcNow, CancellationToken.None);
        await scheduler.WaitForRunningAsync();

        var answer = inbox.TryTakeResponse(id);
        Assert.NotNull(answer);
        Assert.False(answer.Accepted);
        Assert.Equal("CORE-1010", answer.ErrorCode);
        Assert.Equal(0, job.Runs);
    }

    [Fact]
    public async Task DueSlot_RunsOnce_AndAThrowingJobIsRecordedAsFailed()
    {
        using var folder = new CoreTestFolder();
        var job = new EchoJob(new InvalidOperationException("boom"));
        // The schedule * * * * * is due every minute, so three minutes ahead several slots have
        // passed; the test expects them to produce a single run.
        var (scheduler, _, store) = Create(folder, "* * * * *", job);
        await scheduler.InitializeAsync(CancellationToken.None);
        var later = DateTimeOffset.UtcNow.AddMinutes(3);

        await scheduler.RunDueAsync(later, CancellationToken.None);
        await scheduler.WaitForRunningAsync();
        // A second pass at the same time must not run the job again, because the last scheduled
        // run is already recorded.
        await scheduler.RunDueAsync(later, CancellationToken.None);
        await scheduler.WaitForRunningAsync();

        Assert.Equal(1, job.Runs);
        var result = Assert.Single(await store.GetRecentResultsAsync(10));
        Assert.Equal((JobStatus.Failed, "CORE-1008"), (result.Status, result.MessageCode));
        // The recorded last scheduled run falls within the final minute before later, so the
        // scheduler moved to the latest slot rather than the first one missed.
        Assert.True(await store.GetLastScheduledRunAsync("test/echo") > later.AddMinutes(-1));
    }
}
