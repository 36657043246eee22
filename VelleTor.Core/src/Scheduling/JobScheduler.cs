/*
 * Runs cron-scheduled jobs on a polling loop and also serves manual run and cancel requests from
 * an optional trigger inbox. The constructor parses each job's schedule. InitializeAsync must run
 * first: it reports runs left interrupted by a crash, prunes the run log and loads each job's last
 * handled slot. RunAsync then repeats RunDueAsync, prunes once a day and sleeps until the next
 * slot. Each run goes Execute → ExecuteBodyAsync → NotifyFailuresAsync. Scheduled runs store their
 * slot through CompleteSlotAsync, and all background tasks are tracked in _running so shutdown can
 * wait for them.
 */
using Cronos;

using Microsoft.Extensions.Logging;

using VelleTor.Core.Jobs;
using VelleTor.Core.Notifications;
using VelleTor.Core.Results;

namespace VelleTor.Core.Scheduling;

/// <summary>
/// সময়ভিত্তিক executor.
/// </summary>
public sealed partial class JobScheduler
{
    /// <summary>
    /// A slot counts as overdue when it is seen more than this late, so the Skip policy drops it.
    /// Example: a 09:00 slot first seen at 09:11 is 11 minutes late.
    /// </summary>
    public static readonly TimeSpan MissedThreshold = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Caps the loop's sleep, so new trigger requests and cancels are picked up within about two
    /// seconds even when no slot is near.
    /// </summary>
    private static readonly TimeSpan MaxSleep = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A failure mail with the same module/job/subject/message-code fingerprint is not sent again
    /// within six hours.
    /// </summary>
    public static readonly TimeSpan RepeatMailInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// The loop prunes the run log at most once per this interval. It is measured from _lastPrune,
    /// which InitializeAsync sets.
    /// </summary>
    private static readonly TimeSpan PruneInterval = TimeSpan.FromDays(1);

    private readonly JobRuntime _runtime;
    private readonly TimeZoneInfo _zone;
    private readonly TriggerInbox? _triggers;
    private readonly EmailComposer? _composer;
    private DateTimeOffset _lastPrune;

    /// <summary>
    /// Last mail time per failure fingerprint. Concurrent runs finish in NotifyFailuresAsync, so it
    /// is guarded by locking on the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastMailed =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Scheduling state per job key. StartManual looks jobs up here by Module + "/" + Job.
    /// </summary>
    private readonly Dictionary<string, JobState> _jobs =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Background tasks that shutdown must await: slot completions, manual runs and cancel
    /// responders. Completed entries are dropped on each Track.
    /// </summary>
    private readonly List<Task> _running = [];
    /// <summary>
    /// Executions that are being logged, keyed by ExecutionId, so Cancel can find their token
    /// sources. Runs of the "core" module are never added.
    /// </summary>
    private readonly Dictionary<Guid, RunningExecution> _executions = [];
    /// <summary>
    /// Guards _running and _executions.
    /// </summary>
    private readonly Lock _gate = new();

    public JobScheduler(
        JobRuntime runtime,
        IEnumerable<ScheduledJob> jobs,
        TimeZoneInfo? zone = null,
        TriggerInbox? triggers = null,
        EmailComposer? composer = null)
    {
        _runtime = runtime;
        _zone = zone ?? TimeZoneInfo.Local;
        _triggers = triggers;
        _composer = composer;
        // A duplicate job key makes Dictionary.Add throw, and an invalid schedule makes
        // CronExpression.Parse throw, so construction fails as a whole.
        foreach (var job in jobs)
            _jobs.Add(job.Key, new JobState(job, CronExpression.Parse(job.Definition.Schedule)));
    }

    /// <summary>cron expression standard 5-field-এ valid কিনা.</summary>
    public static bool IsValidSchedule(string schedule)
    {
        // Parse with the default format, which in Cronos is the standard five-field form without
        // seconds.
        try { CronExpression.Parse(schedule); return true; }
        catch (CronFormatException) { return false; }
    }

    /// <summary>প্রতি job-এর পরবর্তী নির্ধারিত run (scheduled run না ঘটলে null).</summary>
    public IReadOnlyDictionary<string, DateTimeOffset?> NextRuns(DateTimeOffset fromUtc) =>
        _jobs.ToDictionary(
            j => j.Key,
            j => j.Value.Cron.GetNextOccurrence(fromUtc, _zone),
            StringComparer.Ordinal);

    /// <param name="stopScheduling">একটি token fire হলে নতুন scheduled/trigger run বন্ধ হয়।</param>
    /// <param name="abortJobs">এই token-এর cancellation বাকি running job-গুলো abort করে।</param>
    public async Task RunAsync(CancellationToken stopScheduling, CancellationToken abortJobs)
    {
        // Loads LastSlot for every job. Without this, LastSlot keeps its default and
        // GetOccurrences would treat the whole range since that default as due.
        await InitializeAsync(abortJobs).ConfigureAwait(false);
        try
        {
            while (!stopScheduling.IsCancellationRequested && !abortJobs.IsCancellationRequested)
            {
                var now = _runtime.Clock.GetUtcNow();

                await RunDueAsync(now, abortJobs).ConfigureAwait(false);

                // _lastPrune starts at the InitializeAsync time, so the first in-loop prune
                // happens a full day later.
                if (now - _lastPrune >= PruneInterval)
                {
                    _lastPrune = now;
                    await _runtime.PruneRunLogAsync(abortJobs).ConfigureAwait(false);
                }

                var waitUntil = NextWake(now);
                // The sleep is clamped to 1–2 s. Examples: a slot 0.3 s away gives 1 s, so the
                // loop does not spin; a slot 40 s away gives 2 s; no upcoming slot also gives 2 s.
                var sleep = waitUntil is { } w
                    ? TimeSpan.FromTicks(Math.Clamp((w - now).Ticks,
                        TimeSpan.FromSeconds(1).Ticks, MaxSleep.Ticks))
                    : MaxSleep;
                // Either token cuts the sleep short. The delay runs on _runtime.Clock, so an
                // injected TimeProvider controls the timing.
                using var wake = CancellationTokenSource.CreateLinkedTokenSource(stopScheduling, abortJobs);
                await Task.Delay(sleep, _runtime.Clock, wake.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stopScheduling.IsCancellationRequested || abortJobs.IsCancellationRequested)
        {
            // Expected shutdown from the token-clock Task.Delay above.
        }
        finally
        {
            // The wait message is logged only on a graceful stop. Either way the method does not
            // return until every task tracked so far has finished.
            var running = RunningCount;
            if (running > 0 && !abortJobs.IsCancellationRequested)
            {
                LogWaiting(_runtime.Logger, running);
            }
            await WaitForRunningAsync().ConfigureAwait(false);
        }
    }

    /// <summary>এই মুহূর্তে চলমান job run-এর সংখ্যা.</summary>
    public int RunningCount
    {
        // Completed tasks stay in _running until the next Track call, so only incomplete ones are
        // counted.
        get { using (_gate.EnterScope()) { return _running.Count(t => !t.IsCompleted); } }
    }

    /// <summary>run শুরুর আগে crash-interrupted run গুলো সমাপ্ত করে এবং সর্বশেষ due slot লোড করে।</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        var interrupted = await _runtime.RecoverInterruptedRunsAsync(cancellationToken).ConfigureAwait(false);
        // All runs recovered as interrupted go out in a single failure mail, and only when a
        // composer is configured.
        if (interrupted.Count > 0 && _composer is not null)
            await _runtime.Notifier.SendAsync(_composer.Failure(interrupted), cancellationToken).ConfigureAwait(false);
        var now = _runtime.Clock.GetUtcNow();
        _lastPrune = now;
        await _runtime.PruneRunLogAsync(cancellationToken).ConfigureAwait(false);
        foreach (var state in _jobs.Values)
        {
            var last = await _runtime.Store.GetLastScheduledRunAsync(state.Job.Key, cancellationToken).ConfigureAwait(false);
            // A job with no stored slot starts from now and saves it immediately. A newly added
            // job therefore does not catch up on past occurrences.
            if (last is null)
            {
                last = now;
                await _runtime.Store.SetLastScheduledRunAsync(state.Job.Key, now, cancellationToken).ConfigureAwait(false);
            }
            state.LastSlot = last.Value;
        }
    }

    /// <summary>একবার iteration — ready job চালু করে.</summary>
    public async Task RunDueAsync(DateTimeOffset nowUtc, CancellationToken stoppingToken)
    {
        foreach (var state in _jobs.Values)
        {
            // At most one scheduled run per job is in flight. While it runs, the job is skipped
            // and its due slots build up for a later pass.
            if (state.Running is not null)
                continue;
            // The start-up run reuses the current LastSlot as its slot, so finishing it stores the
            // same value and does not move the schedule forward.
            if (state.StartRunPending)
            {
                state.StartRunPending = false;
                LogStartRun(_runtime.Logger, state.Job.Key);
                Start(
                    state,
                    Execute(state.Job, state.LastSlot, null, RunTrigger.Scheduled, null, stoppingToken),
                    state.LastSlot);
                continue;
            }
            // all due slots since the last run.
            var slots = state.Cron.GetOccurrences(
                state.LastSlot, nowUtc, _zone, fromInclusive: false, toInclusive: true).ToList();
            if (slots.Count == 0)
                continue;

            // Only the newest due slot runs; any earlier missed slots are folded into it. Example:
            // last slot 08:00, an hourly cron, now 10:05 gives slots 09:00 and 10:00, and only
            // 10:00 runs.
            var latest = slots[^1];
            // Overdue means either more than one slot is pending, or the single slot is over 10
            // minutes late (10:00 seen at 10:15 is overdue; seen at 10:05 it is not).
            var overdue = nowUtc - latest > MissedThreshold || slots.Count > 1;
            // Under Skip, the slot is marked handled and stored without running the job.
            if (overdue && state.Job.Definition.MissedRun == MissedRunPolicy.Skip)
            {
                LogSkipped(_runtime.Logger, state.Job.Key, latest);
                state.LastSlot = latest;
                await _runtime.Store.SetLastScheduledRunAsync(state.Job.Key, latest, stoppingToken)
                    .ConfigureAwait(false);
                continue;
            }

            if (overdue)
                LogCatchUp(_runtime.Logger, state.Job.Key, latest);
            // LastSlot moves forward only after the execution finishes, in CompleteSlotAsync, and
            // not here.
            Start(state,
                Execute(state.Job, latest, null, RunTrigger.Scheduled, null, stoppingToken),
                latest);
        }

        // Cancels are handled before this pass's manual requests start, so a cancel dequeued now
        // cannot reach those new manual runs.
        if (_triggers is null)
            return;

        foreach (var cancel in _triggers.DequeueCancels())
            Cancel(cancel);
        foreach (var request in _triggers.DequeueAll())
            StartManual(request, stoppingToken);
    }

    /// <summary>request-এর module/job মিলে যাওয়া চলমান run cancel করে.</summary>
    private void Cancel(TriggerRequest request)
    {
        List<RunningExecution> matches;
        using (_gate.EnterScope())
        {
            // An empty Module or Job acts as a wildcard; both empty match every logged execution.
            // "core" runs are not in _executions, so they cannot be cancelled here.
            matches = (from e in _executions.Values
                       where (request.Module.Length == 0
                              || string.Equals(e.Job.ModuleId, request.Module, StringComparison.Ordinal))
                          && (request.Job.Length == 0
                              || string.Equals(e.Job.Definition.Name, request.Job, StringComparison.Ordinal))
                       select e).ToList();
        }
        if (matches.Count == 0)
        {
            _triggers!.Respond(new TriggerResponse(request.Id, false, "CORE-1013", []));
            return;
        }
        foreach (var (job, context, source) in matches)
        {
            LogCancelRequested(_runtime.Logger, job.Key);
            // The first canceller's name is kept; a blank name is recorded as "?".
            context.CancelledBy ??= string.IsNullOrWhiteSpace(request.RequestedBy) ? "?" : request.RequestedBy;
            // The run may have ended and disposed its source after the snapshot above; that case
            // is ignored.
            try { source.Cancel(); }
            catch (ObjectDisposedException) { /* just finished — race */ }
        }
        // The reply waits for every matched run to finish so it can carry their results. It is
        // tracked so that shutdown waits for it too.
        Track(RespondCancelledAsync(request, matches));
    }

    private async Task RespondCancelledAsync(
        TriggerRequest request, List<RunningExecution> matches)
    {
        // Finished is set in Execute's finally block, after the run's results and execution record
        // are written.
        await Task.WhenAll(matches.Select(m => m.Finished.Task)).ConfigureAwait(false);
        _triggers!.Respond(new TriggerResponse(
            request.Id, true, null,
            matches.SelectMany(m => m.Context.Results)
                .Select(r => new TriggerResponseItem(
                    r.Subject, r.Status, r.Description, r.SizeBytes, r.RunId))
                .ToList()));
    }

    /// <summary>সব চলমান run শেষ হওয়া অবধি অপেক্ষা করে.</summary>
    public async Task WaitForRunningAsync()
    {
        Task[] running;
        using (_gate.EnterScope())
        {
            // Works on a snapshot, so tasks tracked after this point are not awaited.
            running = _running.ToArray();
        }
        await Task.WhenAll(running).ConfigureAwait(false);
    }

    /// <summary>manual run শুরু করে; unknown key → CORE-1010।</summary>
    private void StartManual(TriggerRequest request, CancellationToken stoppingToken)
    {
        // Manual runs never set JobState.Running or touch LastSlot. They can overlap a scheduled
        // run of the same job, and the schedule does not move.
        var key = request.Module + "/" + request.Job;
        if (!_jobs.TryGetValue(key, out var state))
        {
            _triggers!.Respond(new TriggerResponse(request.Id, false, "CORE-1010", []));
            return;
        }
        LogManual(_runtime.Logger, key);
        Track(RunManualAsync(state.Job, request, stoppingToken));
    }

    private async Task RunManualAsync(
        ScheduledJob job, TriggerRequest request, CancellationToken stoppingToken)
    {
        // A manual run uses the current time as its slot and carries the request's parameters and
        // requester.
        var context = await Execute(job, _runtime.Clock.GetUtcNow(),
            request.Parameters, RunTrigger.Manual, request.RequestedBy, stoppingToken)
            .ConfigureAwait(false);
        _triggers?.Respond(new TriggerResponse(
            request.Id, true, null,
            context.Results.Select(r => new TriggerResponseItem(
                r.Subject, r.Status, r.Description, r.SizeBytes, r.RunId)).ToList()));
    }

    /// <summary>running task সচল করে এবং successful execution-এ এই scheduled slot সংরক্ষণ করে।</summary>
    private void Start(JobState state, Task<JobContext> execution, DateTimeOffset slot)
    {
        // Running is set before tracking, so the next RunDueAsync pass skips this job even if the
        // run has not started yet.
        state.Running = execution;
        Track(CompleteSlotAsync(state, execution, slot));
    }

    private async Task CompleteSlotAsync(
        JobState state, Task<JobContext> execution, DateTimeOffset slot)
    {
        try
        {
            // If the execution task throws, the slot is not stored and stays due. Running is still
            // cleared in finally, so a later pass retries it.
            await execution.ConfigureAwait(false);
            state.LastSlot = slot;
            // Uses CancellationToken.None so a finished slot is still stored during an abort.
            await _runtime.Store.SetLastScheduledRunAsync(state.Job.Key, slot, CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally
        {
            state.Running = null;
        }
    }

    private async Task<JobContext> Execute(
        ScheduledJob job, DateTimeOffset slot,
        IReadOnlyDictionary<string, string>? parameters,
        RunTrigger trigger, string? requestedBy,
        CancellationToken stoppingToken)
    {
        var context = new JobContext(_runtime, job.ModuleId, job.Definition.Name,
            slot, parameters, trigger, null, requestedBy);
        // "core" module runs get no execution record and cannot be cancelled by trigger requests.
        var logged = !string.Equals(job.ModuleId, "core", StringComparison.Ordinal);
        // Each run has its own linked source, so Cancel can stop one run without touching the
        // others. The source is disposed when Execute returns, which is why Cancel catches
        // ObjectDisposedException.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var token = source.Token;
        var execution = new RunningExecution(job, context, source);
        if (logged)
            lock (_gate)
                _executions[context.ExecutionId] = execution;
        try
        {
            // Yields first so Start and Track get the task back before the job body runs, letting
            // RunDueAsync go on to start other jobs.
            await Task.Yield();
            if (logged)
                await context.BeginExecutionAsync().ConfigureAwait(false);
            return await ExecuteBodyAsync(job, context, logged, token).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success and failure alike: the execution is unregistered and Finished is
            // always signalled, so RespondCancelledAsync cannot hang.
            lock (_gate)
                _executions.Remove(context.ExecutionId);
            execution.Finished.TrySetResult();
        }
    }

    private async Task<JobContext> ExecuteBodyAsync(
        ScheduledJob job, JobContext context, bool logged, CancellationToken token)
    {
        var cancelled = false;
        IDisposable? heavy = null;
        try
        {
            if (job.Definition.Weight == JobWeight.Heavy)
            {
                // Waiting for a heavy slot can be cancelled. A cancellation here counts as a
                // cancelled run, not a failure.
                heavy = await _runtime.Locks.AcquireHeavySlotAsync(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
            }

            await job.Definition.Job.ExecuteAsync(context, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation of this run's token counts as cancelled. Any other
            // OperationCanceledException falls to the general catch below and is handled as an
            // error.
            cancelled = true;
        }
        catch (Exception ex)
        {
            // The exception is passed to context.RunWorkAsync as a faulted outcome task, so it
            // follows the same handling path as the job's own work.
            await context.RunWorkAsync(
                    null,
                    (_, _) => Task.FromException<JobOutcome>(ex),
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally
        {
            // The heavy slot is released before logging and notification, so other heavy jobs are
            // not held up by those steps.
            heavy?.Dispose();
        }

        // A run cancelled by a request that has no results yet gets one Cancelled result with
        // CancelMessage. A cancellation from stoppingToken alone leaves CancelledBy null and adds
        // nothing.
        if (cancelled && context.CancelledBy is not null && context.Results.Count == 0)
            await context.RunWorkAsync(
                    null,
                    (_, _) => Task.FromResult(new JobOutcome(JobStatus.Cancelled, context.CancelMessage)),
                    CancellationToken.None)
                .ConfigureAwait(false);

        // An empty run that was not cancelled is discarded unless RecordEmptyRuns is set. A
        // cancelled run is always completed, with its cancelled flag.
        if (logged && !job.Definition.RecordEmptyRuns && context.Results.Count == 0 && !cancelled)
            await context.DiscardExecutionAsync().ConfigureAwait(false);
        else if (logged)
            await context.CompleteExecutionAsync(cancelled).ConfigureAwait(false);

        await NotifyFailuresAsync(context).ConfigureAwait(false);
        return context;
    }

    /// <summary>failed/interrupted result-এর জন্য failure mail পাঠায়; একই
    /// outcome-এর mail RepeatMailInterval-এর মধ্যে আবার পাঠানো হয় না.</summary>
    private async Task NotifyFailuresAsync(JobContext context)
    {
        if (_composer is null)
            return;
        var now = _runtime.Clock.GetUtcNow();
        List<JobResult> due = [];
        // A Success for a module/job/subject clears every fingerprint with that prefix, so the
        // next failure of that subject mails at once instead of waiting out the interval.
        lock (_lastMailed)
        {
            // same module/job/subject outcome in a later run re-arms its mail.
            foreach (var ok in context.Results.Where(
                         r => r.Status == JobStatus.Success))
                foreach (var key in _lastMailed.Keys.Where(
                             k => k.StartsWith($"{ok.Module}/{ok.Job}/{ok.Subject}/", StringComparison.Ordinal))
                             .ToList())
                    _lastMailed.Remove(key);
            foreach (var r in context.Results)
            {
                if (r.Status is not (JobStatus.Failed or JobStatus.Interrupted))
                    continue;
                // Example: a failure mailed at 08:00 with the same fingerprint is suppressed at
                // 12:00 (4 h < 6 h) and mailed again at 14:30.
                var fingerprint = $"{r.Module}/{r.Job}/{r.Subject}/{r.MessageCode}";
                if (_lastMailed.TryGetValue(fingerprint, out var at)
                    && now - at < RepeatMailInterval)
                    continue;
                _lastMailed[fingerprint] = now;
                due.Add(r);
            }
        }
        // All results due this time go in one mail. It is sent with CancellationToken.None so
        // shutdown does not drop it.
        if (due.Count > 0)
            await _runtime.Notifier.SendAsync(_composer.Failure(due), CancellationToken.None)
                .ConfigureAwait(false);
    }

    private void Track(Task task)
    {
        using (_gate.EnterScope())
        {
            // Completed tasks are pruned here on every Track call, so the list does not grow
            // without bound.
            _running.RemoveAll(t => t.IsCompleted);
            _running.Add(task);
        }
    }

    /// <summary>চলমান নয় এমন job-গুলোর মধ্যে সবচেয়ে কাছের পরবর্তী slot.</summary>
    private DateTimeOffset? NextWake(DateTimeOffset nowUtc)
    {
        DateTimeOffset? min = null;
        // Running jobs are skipped; their slots are picked up after they finish, and the 2 s cap
        // keeps the loop checking.
        foreach (var state in _jobs.Values.Where(s => s.Running is null))
        {
            // Uses the later of LastSlot and now, so a slot already handled is not reported as the
            // next wake time.
            var from = state.LastSlot > nowUtc ? state.LastSlot : nowUtc;
            var next = state.Cron.GetNextOccurrence(from, _zone);
            if (next is not null && (min is null || next < min))
                min = next;
        }
        return min;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Job {Job}: missed slot {Slot} skipped by policy")]
    private static partial void LogSkipped(ILogger logger, string job, DateTimeOffset slot);

    [LoggerMessage(Level = LogLevel.Information, Message = "Job {Job}: catching up missed slot {Slot}")]
    private static partial void LogCatchUp(ILogger logger, string job, DateTimeOffset slot);

    [LoggerMessage(Level = LogLevel.Information, Message = "Configuration changed; waiting for {Count} running job(s) to finish before reloading")]
    private static partial void LogWaiting(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "Job {Job}: start-up run")]
    private static partial void LogStartRun(ILogger logger, string job);

    [LoggerMessage(Level = LogLevel.Information, Message = "Job {Job}: cancel requested")]
    private static partial void LogCancelRequested(ILogger logger, string job);

    [LoggerMessage(Level = LogLevel.Information, Message = "Job {Job}: manual run requested")]
    private static partial void LogManual(ILogger logger, string job);

    /// <summary>
    /// Deconstructed in Cancel into job, context and token source.
    /// </summary>
    private sealed record RunningExecution(ScheduledJob Job, JobContext Context, CancellationTokenSource Source)
    {
        /// <summary>
        /// Continuations run asynchronously, so RespondCancelledAsync does not resume inline inside
        /// Execute's finally block.
        /// </summary>
        public TaskCompletionSource Finished { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class JobState(ScheduledJob job, CronExpression cron)
    {
        /// <summary>
        /// Comes from RunAtStart and is cleared by RunDueAsync when the start-up run begins, so
        /// that run happens at most once.
        /// </summary>
        public bool StartRunPending { get; set; } = job.Definition.RunAtStart;
        public ScheduledJob Job { get; } = job;
        public CronExpression Cron { get; } = cron;
        /// <summary>
        /// The last handled slot. It is loaded in InitializeAsync and moved forward by a Skip or by
        /// a completed scheduled run.
        /// </summary>
        public DateTimeOffset LastSlot { get; set; }
        /// <summary>
        /// The in-flight scheduled execution, or null. Manual runs never set it.
        /// </summary>
        public Task? Running { get; set; }
    }
}
