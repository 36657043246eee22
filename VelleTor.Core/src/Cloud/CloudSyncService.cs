using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using VelleTor.Core.Config;
using VelleTor.Core.Licensing;
using VelleTor.Core.Modules;
using VelleTor.Core.Results;
using VelleTor.Core.Scheduling;

namespace VelleTor.Core.Cloud;

/// <summary>
/// The cloud-agent background service. It owns the connection to the VelleTor Cloud
/// backend and never stops because of it: one tick every <see cref="TickInterval"/>,
/// the work always ends and runs again on the next tick.
///
/// Per tick: one heartbeat when due, the run batch, the upload batch, the log send, the
/// history transfer, the trigger polling and the outcome reports.
///
/// Every call to the backend ends in one of these outcomes: "ok" (done), "rejected"
/// (a content problem, repeating changes nothing) or "unreachable" (reason recorded, back-off,
/// the agent continues locally). Jobs and the scheduling are never influenced by the backend.
/// </summary>
public sealed partial class CloudSyncService
{
    /// <summary>Interval between ticks of the background service.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(15);

    /// <summary>Depth of a history transfer.</summary>
    public static readonly TimeSpan HistoryWindow = TimeSpan.FromDays(90);

    public const int MaxRunsPerBatch = 200;

    /// <summary>Largest number of log lines per request.</summary>
    private const int MaxLogEntriesPerRequest = 500;

    /// <summary>Size caps for a request body and for one queued upload.</summary>
    private const int MaxBodyBytes = 700 * 1024;
    private const int MaxUploadBytes = 900 * 1024;

    /// <summary>
    /// Longest time a queued upload is kept; one that could not be sent for longer than this
    /// is dropped rather than sent.
    /// </summary>
    private static readonly TimeSpan UploadLifetime = TimeSpan.FromDays(14);

    /// <summary>Largest number of upload posts collected per tick.</summary>
    private const int MaxUploadsPerTick = 5;

    /// <summary>Largest number of items one source contributes per call.</summary>
    private const int MaxUploadItemsPerSourceCall = 20;

    /// <summary>Larger transfers use a few rounds instead of one oversized tick.</summary>
    private const int MaxBatchesPerTick = 5;

    /// <summary>Pending confirmations are dropped when the trigger never settles.</summary>
    private static readonly TimeSpan CommandLifetime = TimeSpan.FromHours(24);

    /// <summary>Back-off after failures (1, 5, 15, 60 min).</summary>
    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromHours(1)
    ];

    /// <summary>How long a warning already logged under the same key stays silent.</summary>
    private static readonly TimeSpan WarningInterval = TimeSpan.FromMinutes(30);

    private readonly CloudClient _client;
    private readonly CloudStateStore _state;
    private readonly CloudOutbox _outbox;
    private readonly IResultStore _results;
    private readonly Func<AgentConfig> _config;
    private readonly IReadOnlyList<IModule> _modules;
    private readonly TriggerInbox _inbox;
    private readonly LicenseService _license;
    private readonly CloudLogFeed? _feed;
    private readonly AgentPaths _paths;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;
    private readonly Func<string> _agentKey;

    /// <summary>The technical-log file prefix (agent.log).</summary>
    private const string LogFilePrefix = "agent";

    /// <summary>Byte cap for one batch of history log lines.</summary>
    private const int MaxHistoryLogBytes = 900 * 1024;

    /// <summary>Largest number of technical-log lines a history transfer reads.</summary>
    private const int MaxHistoryLogLines = 20000;

    private DateTimeOffset _nextHeartbeat = DateTimeOffset.MinValue;
    private bool? _reportedUpload;
    private int _failures;
    private DateTimeOffset _blockedUntil = DateTimeOffset.MinValue;
    private int _runBatch = MaxRunsPerBatch;
    private int _historyLogBatch = MaxLogEntriesPerRequest;
    private List<CloudLogEntry>? _historyLogs;

    /// <summary>
    /// The agent key is read before every request, so a new pairing can never send the
    /// connection an old header.
    /// </summary>
    public CloudSyncService(
        CloudClient client,
        CloudStateStore state,
        CloudOutbox outbox,
        IResultStore results,
        Func<AgentConfig> config,
        IReadOnlyList<IModule> modules,
        TriggerInbox inbox,
        LicenseService license,
        CloudLogFeed? feed,
        AgentPaths paths,
        Func<string> agentKey,
        TimeProvider clock,
        ILogger logger)
    {
        _client = client;
        _state = state;
        _outbox = outbox;
        _results = results;
        _config = config;
        _modules = modules;
        _inbox = inbox;
        _license = license;
        _feed = feed;
        _paths = paths;
        _agentKey = agentKey;
        _clock = clock;
        _logger = logger;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (_state.Current.IsPaired)
        {
            // How an operator reads whether the cloud feature is really on at their end.
            CloudLog.Started(_logger, _state.Current.ServerId, _config().Cloud?.SendData ?? false);
        }
        while (!cancellationToken.IsCancellationRequested)
        {
            // A tick that fails is logged and the loop continues. Only cancellation ends the loop.
            try { await TickAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                Warn("tick", () => CloudLog.TickFailed(_logger, ex.GetType().Name));
            }

            // The delay uses the injected clock so tests can advance time.
            try { await Task.Delay(TickInterval, _clock, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>One pass of the loop. Public so a test can drive it against a faked clock.</summary>
    public async Task TickAsync(CancellationToken cancellationToken)
    {
        var options = _config().Cloud ?? new CloudOptions();
        var state = _state.Current;
        // Without a pairing or a key, nothing is sent and the log feed stops buffering.
        if (!state.IsPaired || state.NeedsPairing || string.IsNullOrEmpty(_agentKey()))
        {
            _feed?.SetEnabled(false);
            return;
        }
        if (!CloudEndpoint.TryParse(options.ApiBaseUrl, out _))
        {
            _feed?.SetEnabled(false);
            if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
                Warn("address", () => CloudLog.AddressRejected(_logger));
            return;
        }
        var now = _clock.GetUtcNow();
        _feed?.SetEnabled(options.SendData);
        // While the back-off is running, the whole tick is skipped, including trigger polling and
        // acknowledgements.
        if (now < _blockedUntil)
            return;
        // A change in the SendData setting forces an early heartbeat, so the back end hears about
        // it before any data is posted under the new setting.
        if (now >= _nextHeartbeat || _reportedUpload != options.SendData)
        {
            if (!await HeartbeatAsync(options.SendData, now, cancellationToken).ConfigureAwait(false))
                return;
        }
        // Data goes out only after a heartbeat has confirmed the current setting. A
        // DataUploadDisabled answer clears _reportedUpload to null, which stops this branch until
        // the next heartbeat.
        if (options.SendData && _reportedUpload == true)
        {
            if (!await SendRunsAsync(now, cancellationToken).ConfigureAwait(false)) return;
            if (!await SendUploadsAsync(now, cancellationToken).ConfigureAwait(false)) return;
            if (!await SendLogsAsync(now, cancellationToken).ConfigureAwait(false)) return;
            if (!await SendHistoryLogsAsync(now, cancellationToken).ConfigureAwait(false)) return;
        }
        // The inbox is drained locally now, so the trigger API stays free when the
        // backend is gone.
        PollTriggerResponses(now);
        // Acknowledgements are sent even when data upload is off, because commands are answered
        // regardless of the upload setting.
        await SendAcksAsync(now, cancellationToken).ConfigureAwait(false);
    }

    /// <returns>true when the tick should continue; false on "unreachable" or a refused request.</returns>
    private async Task<bool> HeartbeatAsync(bool sendData, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var license = _license.Current;
        var request = new JsonObject
        {
            ["version"] = ProductInfo.Version,
            ["service_state"] = "running",
            ["data_upload"] = sendData,
            // The plan this agent currently holds.
            ["plan_seen"] = CloudLicenseSync.ToCloudCode(license.Plan)
        };
        // The license this agent knows: from the local license record, or the one kept in the
        // cloud state when the record has none.
        var seenLicense = license.LicenseId ?? _state.Current.LicenseId;
        request["license_id_seen"] = Guid.TryParse(seenLicense, out var seenLicenseGuid) ? seenLicenseGuid.ToString("D") : null;

        var response = await _client.HeartbeatAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsOk)
            return Fail(response, now);

        Succeeded(now);
        _reportedUpload = sendData;
        var body = response.Body ?? new JsonObject();
        // A missing or non-integer interval keeps the stored value. A supplied value is clamped
        // first, so an unusual reply cannot set an extreme rate.
        var seconds = body["heartbeat_seconds"] is JsonValue heartbeatValue && heartbeatValue.TryGetValue(out int value)
            ? CloudState.ClampHeartbeat(value)
            : _state.Current.HeartbeatSeconds;
        _nextHeartbeat = now.AddSeconds(seconds);
        _state.Update(s => s.HeartbeatSeconds = seconds);

        // The backend's license decisions are applied locally.
        CloudLicenseSync.Apply(_license, _state, body, _logger);

        // When upload is off, the queued runs are dropped so that old data is not sent after it is
        // switched back on.
        if (!sendData)
            DropQueue();

        // Commands are only carried out when data upload is on.
        if (sendData && body["commands"] is JsonArray commands)
        {
            foreach (var command in commands.OfType<JsonObject>())
                await HandleCommandAsync(command, now, cancellationToken).ConfigureAwait(false);
        }
        return true;
    }

    private async Task<bool> SendRunsAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var history = await StartHistoryAsync(now, cancellationToken).ConfigureAwait(false);

        await ScanResultsAsync(now, cancellationToken).ConfigureAwait(false);
        for (var batch = 0; batch < MaxBatchesPerTick; batch++)
        {
            // Each pass tops the queue up with history rows, so an active scan does not starve
            // the transfer of old results.
            await QueueHistoryRunsAsync(now, cancellationToken).ConfigureAwait(false);
            var due = _outbox.GetDue(_runBatch, _clock.GetUtcNow());
            if (due.Count == 0)
                return true;

            var runs = new JsonArray();
            var sent = new List<OutboxRun>();
            var size = 0;
            foreach (var item in due)
            {
                // The first item is always taken, even if it alone exceeds the cap, so an
                // oversized run reaches the PayloadTooLarge branch and gets rejected. It cannot
                // stall the queue.
                if (sent.Count > 0 && size + item.Payload.Length > MaxBodyBytes)
                    break;
                runs.Add(JsonNode.Parse(item.Payload));
                sent.Add(item);
                size += item.Payload.Length;
            }

            var response = await _client.RunsAsync(new JsonObject { ["runs"] = runs }, cancellationToken).ConfigureAwait(false);
            switch (response.Outcome)
            {
                case CloudOutcome.Ok:
                    Succeeded(now);
                    ApplyRunResults(sent, response.Body);
                    break;

                case CloudOutcome.DataUploadDisabled:
                    // The license changed while running: new data stops here and the next
                    // heartbeat asks again.
                    _reportedUpload = null;
                    _nextHeartbeat = now;
                    return false;

                case CloudOutcome.PayloadTooLarge:
                    // The batch is too large for the backend: drop it to about half, and a
                    // lone run that is still too big is rejected so it cannot block the queue forever.
                    if (sent.Count == 1)
                        RejectRun(sent[0], "payload_too_large");
                    else
                        _runBatch = Math.Max(1, sent.Count / 2);
                    break;

                case CloudOutcome.Rejected:
                    // The whole batch failed validation and repeating it changes nothing.
                    foreach (var item in sent)
                        RejectRun(item, response.ErrorCode ?? "rejected");
                    break;

                default:
                    return Fail(response, now);
            }

            // A short batch means the queue was drained.
            if (due.Count < _runBatch)
                return true;
        }

        return true;
    }

    /// <summary>Copies results newer than the cursor into the outbox and advances the cursor.</summary>
    private async Task ScanResultsAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var cursor = _outbox.GetCursor();
        if (cursor is null)
        {
            // A fresh installation does not send months of old runs as new activity.
            cursor = await _results.GetLastResultIdAsync(cancellationToken).ConfigureAwait(false);
            // The first scan only sets the cursor to the newest existing id. It sends nothing.
            _outbox.SetCursor(cursor.Value);
            return;
        }

        // The scan takes at most 10 passes of 200 rows each, so 2000 rows per tick. The rest is
        // picked up on later ticks.
        for (var pass = 0; pass < 10; pass++)
        {
            var results = await _results.GetResultsAfterIdAsync(cursor.Value, MaxRunsPerBatch, cancellationToken).ConfigureAwait(false);
            if (results.Count == 0)
                return;

            // The cursor moves to the last row read, even when MapResults drops rows. Unmapped
            // rows are never read again.
            cursor = results[^1].Id;
            _outbox.Enqueue(MapResults(results), cursor.Value, now);
            if (results.Count < MaxRunsPerBatch)
                return;
        }
    }

    /// <summary>Maps rows to run posts, dropping rows whose module has no cloud mapper.</summary>
    private List<(long ResultId, Guid RunId, string Payload)> MapResults(IReadOnlyList<JobResult> results)
    {
        var mapped = new List<(long ResultId, Guid RunId, string Payload)>();
        foreach (var result in results)
        {
            var mapper = _modules.FirstOrDefault(m => string.Equals(m.Id, result.Module, StringComparison.Ordinal))?.CloudRunMapper;
            if (mapper is null)
                continue;
            try
            {
                // Null: the module has nothing to report for this row.
                if (CloudRunBuilder.Build(result, mapper) is { } post)
                    mapped.Add((result.Id, result.RunId, post.ToJsonString()));
            }
            catch (Exception ex)
            {
                Warn("map:" + result.Module, () => CloudLog.MapFailed(_logger, result.Id, result.Module, ex.GetType().Name));
            }
        }

        return mapped;
    }

    private void ApplyRunResults(List<OutboxRun> sent, JsonObject? body)
    {
        // Ids are matched ignoring case, because the run id may come back in a different letter
        // case.
        var statuses = new Dictionary<string, (string Status, string? Error)>(StringComparer.OrdinalIgnoreCase);
        if (body?["results"] is JsonArray results)
        {
            foreach (var entry in results.OfType<JsonObject>())
            {
                var id = CloudLicenseSync.Text(entry["agent_run_id"]);
                var status = CloudLicenseSync.Text(entry["status"]);
                if (id is null || status is null)
                    continue;
                statuses[id] = (status, CloudLicenseSync.Text(entry["error"]));
            }
        }

        var resolved = new List<long>();
        foreach (var item in sent)
        {
            if (!statuses.TryGetValue(item.AgentRunId, out var result))
            {
                // No row for the id at all: the run stays queued as it is.
                continue;
            }
            switch (result.Status)
            {
                // A duplicate has the same effect as created.
                case "created":
                case "duplicate":
                    resolved.Add(item.Id);
                    break;
                case "rejected":
                    RejectRun(item, result.Error ?? "rejected");
                    break;
                default:
                    // An unknown status: try again after a while.
                    _outbox.Postpone(item.Id, _clock.GetUtcNow() + Backoff[Math.Min(item.Attempts, Backoff.Length - 1)]);
                    break;
            }
        }

        _outbox.Remove(resolved);
    }

    private void RejectRun(OutboxRun run, string error)
    {
        _outbox.Reject(run.Id, run.AgentRunId, error, _clock.GetUtcNow());
        CloudLog.RunRejected(_logger, run.AgentRunId, error);
    }

    /// <summary>
    /// Posts queued dashboard bodies, in the same bounded, retry-aware way as runs: a
    /// rejected post is removed with its endpoint and idempotency key on the local rejection
    /// trail, and an unreachable host sets the backoff and tries again after.
    /// </summary>
    private async Task<bool> SendUploadsAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        CollectUploads(now);
        foreach (var item in _outbox.GetDueUploads(MaxUploadsPerTick, now))
        {
            // An expired upload is dropped locally without being sent.
            if (now - item.CreatedUtc > UploadLifetime)
            {
                _outbox.RemoveUpload(item.Id);
                CloudLog.UploadExpired(_logger, item.Module, item.Endpoint);
                continue;
            }

            var response = await _client.PostAsync(item.Endpoint, JsonNode.Parse(item.Payload)!.AsObject(), true, cancellationToken).ConfigureAwait(false);
            switch (response.Outcome)
            {
                case CloudOutcome.Ok:
                    Succeeded(now);
                    _outbox.RemoveUpload(item.Id);
                    break;
                case CloudOutcome.DataUploadDisabled:
                    _reportedUpload = null;
                    _nextHeartbeat = now;
                    return false;
                case CloudOutcome.PayloadTooLarge:
                    RejectUpload(item, "payload_too_large");
                    break;
                case CloudOutcome.Rejected:
                    if (string.Equals(response.ErrorCode, "module_not_licensed", StringComparison.Ordinal))
                    {
                        // The license does not cover this module: a repeat changes nothing
                        // and the rejection trail would only grow; logged, post dropped.
                        _outbox.RemoveUpload(item.Id);
                        Warn("upload-license:" + item.Module, () => CloudLog.UploadNotLicensed(_logger, item.Endpoint, item.Module));
                        break;
                    }
                    RejectUpload(item, response.ErrorCode ?? "rejected");
                    break;
                // A 5xx answer postpones only this item. It does not set the global back-off.
                case CloudOutcome.Unreachable when response.StatusCode >= 500:
                    // The host answered but is failing: the backoff shields the other
                    // modules and the ordinary traffic, and the same body is tried again.
                    _outbox.PostponeUpload(item.Id, now + Backoff[Math.Min(item.Attempts, Backoff.Length - 1)]);
                    Warn("upload-retry:" + item.Endpoint, () => CloudLog.UploadRetry(_logger, item.Endpoint, response.StatusCode));
                    break;
                default:
                    // No answer at all (or an answer that cannot be read): this host is
                    // unreachable, so the rest of the batch waits for it too.
                    return Fail(response, now);
            }
        }

        return true;
    }

    /// <summary>
    /// Asks every module's upload source for what is new, one source at a time, bounded per
    /// tick so a backlog cannot exhaust the connection. A source with no cursor starts now,
    /// as the run scan does.
    /// </summary>
    private void CollectUploads(DateTimeOffset now)
    {
        foreach (var module in _modules)
        {
            if (module.CloudUploadSource is not { } source)
                continue;
            var cursor = _outbox.GetUploadCursor(module.Id);
            if (cursor is null)
            {
                // A source with no cursor starts at the present moment, so nothing older is sent.
                _outbox.SetUploadCursor(module.Id, now);
                continue;
            }
            for (var pass = 0; pass < MaxUploadsPerTick; pass++)
            {
                IReadOnlyList<CloudUploadItem> items;
                try { items = source.GetNewer(cursor.Value, MaxUploadItemsPerSourceCall); }
                catch (Exception ex)
                {
                    // A failing source must not stop the uploads of other modules.
                    var moduleId = module.Id;
                    Warn("upload-source:" + moduleId, () => CloudLog.UploadSourceFailed(_logger, moduleId, ex.GetType().Name));
                    break;
                }
                if (items.Count == 0)
                    break;

                var batch = new List<(string Endpoint, Guid IdempotencyKey, string Payload)>();
                foreach (var item in items)
                {
                    var payload = item.Body.ToJsonString();
                    // Items that fail the checks are logged and skipped. The cursor still moves
                    // past them, so they are never read again.
                    if (!IsEndpoint(item.Endpoint) || System.Text.Encoding.UTF8.GetByteCount(payload) > MaxUploadBytes)
                        CloudLog.UploadRejected(_logger, Sanitize(item.Endpoint), "not_sendable", item.IdempotencyKey.ToString("D"));
                    else
                        batch.Add((item.Endpoint, item.IdempotencyKey, payload));
                }
                // The cursor moves to the newest CreatedUtc in the batch. If the source returns
                // only items strictly newer than it, items that share that exact time but were not
                // returned are skipped.
                cursor = items.Max(i => i.CreatedUtc);
                _outbox.EnqueueUploads(module.Id, batch, cursor.Value, now);
                if (items.Count < MaxUploadItemsPerSourceCall)
                    break;
            }
        }
    }

    private void RejectUpload(OutboxUpload item, string error)
    {
        _outbox.RejectUpload(item.Id, item.IdempotencyKey, error, _clock.GetUtcNow());
        CloudLog.UploadRejected(_logger, item.Endpoint, error, item.IdempotencyKey);
    }

    /// <summary>
    /// Endpoints are a small plain allow-list: at most 64 characters of lowercase letters,
    /// digits, '_', '-' and '/', and no '..'. A source that returns anything else is dropped
    /// like an oversized body.
    /// </summary>
    private static bool IsEndpoint(string endpoint)
    {
        // These rules keep the endpoint a relative path under the API. It cannot contain a scheme,
        // a query or a parent step.
        return endpoint.Length is > 0 and <= 64
            && !endpoint.Contains("..", StringComparison.Ordinal)
            && endpoint.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '/');
    }

    /// <summary>
    /// Sends buffered diagnosis lines. A rejected batch is dropped instead of retried (the
    /// backend validated it; repeating changes nothing); an unreachable host sets the
    /// backoff and the lines are put back.
    /// </summary>
    private async Task<bool> SendLogsAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (_feed is null)
            return true;
        // Each round takes at most 500 lines, and there are at most 5 rounds per tick.
        for (var batch = 0; batch < MaxBatchesPerTick && _feed.Count > 0; batch++)
        {
            var taken = _feed.Take(MaxLogEntriesPerRequest);
            var response = await _client.LogsAsync(LogBody(taken, false), cancellationToken).ConfigureAwait(false);
            switch (response.Outcome)
            {
                case CloudOutcome.Ok:
                    Succeeded(now);
                    break;
                case CloudOutcome.DataUploadDisabled:
                    // The lines are put back because they were not delivered and may still be sent
                    // once upload is allowed again.
                    _feed.PutBack(taken);
                    _reportedUpload = null;
                    _nextHeartbeat = now;
                    return false;
                case CloudOutcome.PayloadTooLarge:
                case CloudOutcome.Rejected:
                    break; // dropped: repeating the same diagnosis changes nothing
                default:
                    _feed.PutBack(taken);
                    return Fail(response, now);
            }
        }

        return true;
    }

    /// <summary>
    /// Request body for <c>POST /agent/logs</c>. With <paramref name="full"/>, the
    /// <c>full</c> marker is set for an <c>upload_full_log</c> transfer.
    /// </summary>
    private static JsonObject LogBody(IReadOnlyList<CloudLogEntry> entries, bool full)
    {
        var list = new JsonArray();
        foreach (var entry in entries)
        {
            list.Add(new JsonObject
            {
                ["ts"] = CloudRunBuilder.Iso(entry.Timestamp),
                ["level"] = entry.Level,
                ["message"] = entry.Message,
                ["source"] = entry.Source
            });
        }

        return new JsonObject { ["full"] = full, ["entries"] = list };
    }

    // --- history: replay of the local result table and the technical logs -------------------

    /// <summary>
    /// Opens the history transfer when the backend has asked for it: reads how much there
    /// is, counts the rows and the log lines, and remembers the run cursor the transfer will
    /// walk down to. The rows written afterwards reach the backend through the ordinary
    /// scan, so the two meet without a gap and without a duplicate.
    /// </summary>
    private async Task<CloudHistory?> StartHistoryAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var history = _outbox.GetHistory();
        if (history is null || history.Done || history.Started)
            return history;

        // Rows above this cursor reach the outbox through the scan. The transfer walks downward
        // from here, so the two meet without overlap.
        var top = _outbox.GetCursor() ?? await _results.GetLastResultIdAsync(cancellationToken).ConfigureAwait(false);
        history.Started = true;
        history.Top = top;
        // The bound is exclusive, so one above Top also includes the Top row itself. For example,
        // Top 500 gives a first read of ids below 501.
        history.RunsBefore = top + 1;
        history.RunsListed = false;
        history.RunsListedCount = 0;
        history.SinceUtc = now - HistoryWindow;
        history.RunsTotal = await _results.CountResultsAsync(top, history.SinceUtc, cancellationToken).ConfigureAwait(false);
        // The log start point is kept across a restart, so an interrupted log transfer keeps its
        // window and does not recount.
        if (history.LogsBeforeUtc is null)
        {
            history.LogsBeforeUtc = now;
            _historyLogs = null;
            history.LogsTotal = HistoryLogs(history).Count;
        }
        _outbox.SaveHistory(history);
        CloudLog.HistoryStarted(_logger, history.RunsTotal, history.LogsTotal);
        return history;
    }

    /// <summary>
    /// Moves rows of the transfer into the run outbox, newest first, until it is as deep as a
    /// batch: the scan is what actually sends them, so an old row and a new one are sent in
    /// the same order and can never swap.
    /// </summary>
    private async Task QueueHistoryRunsAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var history = await StartHistoryAsync(now, cancellationToken).ConfigureAwait(false);
        // The history rows only top the outbox up to one batch, so new scan rows are never held
        // behind a deep backlog.
        if (history is null || !history.Started || history.Done || history.RunsListed
            || _outbox.Count() >= _runBatch)
        {
            return;
        }

        var results = await _results.GetResultsBeforeIdAsync(history.RunsBefore, history.SinceUtc, MaxRunsPerBatch, cancellationToken).ConfigureAwait(false);
        history.RunsListedCount += results.Count;
        if (results.Count > 0)
            history.RunsBefore = results[^1].Id;
        // A short read means the window is exhausted. The mapped rows are still queued before the
        // flag is saved with them.
        if (results.Count < MaxRunsPerBatch)
            history.RunsListed = true;
        _outbox.EnqueueHistory(MapResults(results), history, now);
    }

    /// <summary>
    /// Sends technical-log lines from the top of the transfer downwards; a batch that no
    /// longer fits a request is put back together with the rest (so the <c>to</c> timestamp
    /// stays where the rejected batch started).
    /// </summary>
    private async Task<bool> SendHistoryLogsAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var history = _outbox.GetHistory();
        if (history is null || !history.Started || history.Done)
            return true;
        var lines = HistoryLogs(history);

        for (var round = 0; round < MaxBatchesPerTick && !history.LogsDone; round++)
        {
            if (lines.Count == 0)
            {
                history.LogsDone = true;
                _outbox.SaveHistory(history);
                break;
            }
            var take = NewestLogLines(lines);
            var response = await _client.LogsAsync(LogBody(take, false), cancellationToken).ConfigureAwait(false);
            switch (response.Outcome)
            {
                case CloudOutcome.Ok:
                // A rejected history batch is treated as settled and dropped, as with ordinary
                // logs, so the transfer always moves forward.
                case CloudOutcome.Rejected:
                    if (response.IsOk)
                        Succeeded(now);
                    break;
                case CloudOutcome.PayloadTooLarge:
                    // A whole burst at one timestamp can outgrow the byte cap while the
                    // count still fits: keep the boundary timestamp together and go in
                    // smaller batches from the next pass.
                    if (take.Count > 1 && take[0].Timestamp != take[^1].Timestamp)
                    {
                        _historyLogBatch = Math.Max(1, take.Count / 2);
                        // The same lines stay in the list and the next round tries them again with
                        // the smaller batch size. A lone oversized line or a burst at one timestamp
                        // falls through to the break and is counted as sent, so it cannot block the transfer.
                        continue;
                    }
                    break;
                case CloudOutcome.DataUploadDisabled:
                    _reportedUpload = null;
                    _nextHeartbeat = now;
                    return false;
                default:
                    return Fail(response, now);
            }

            // Sent lines are always the newest, at the end of the list, so they are cut from the
            // tail. After a pushed-down burst, take.Count still matches the tail length because
            // the batch ends at the boundary.
            lines.RemoveRange(lines.Count - take.Count, take.Count);
            // The next window ends at the oldest sent timestamp. A restart then resumes below it
            // without resending the batch.
            history.LogsBeforeUtc = take[^1].Timestamp;
            history.LogsSent += take.Count;
            history.LogsDone = lines.Count == 0;
            _outbox.SaveHistory(history);
        }

        // The transfer ends only after every history row up to the opening cursor has left the
        // outbox and every log line has been sent.
        if (history.RunsListed && history.LogsDone && _outbox.CountQueuedUpTo(history.Top) == 0)
        {
            history.Done = true;
            history.FinishedUtc = now;
            _outbox.SaveHistory(history);
            _historyLogs = null;
            CloudLog.HistoryFinished(_logger, history.RunsTotal, history.LogsSent);
        }
        return true;
    }

    /// <summary>
    /// The warning lines of the agent's technical log inside the transfer window, oldest first,
    /// read once and kept until the transfer is restarted or done.
    /// </summary>
    private List<CloudLogEntry> HistoryLogs(CloudHistory history) =>
        _historyLogs ??= TechnicalLogReader.Read(_paths.LogDirectory, LogFilePrefix, history.SinceUtc,
            history.LogsBeforeUtc ?? _clock.GetUtcNow(), MaxHistoryLogLines, warningsOnly: true).ToList();

    /// <summary>The next newest lines within both 900 KB and the current batch size.</summary>
    private List<CloudLogEntry> NewestLogLines(List<CloudLogEntry> lines)
    {
        var take = new List<CloudLogEntry>();
        var bytes = 0;
        for (var i = lines.Count - 1; i >= 0 && take.Count < _historyLogBatch; i--)
        {
            // Each line is counted as its message bytes plus 200 for the other fields and the JSON
            // framing.
            var size = System.Text.Encoding.UTF8.GetByteCount(lines[i].Message) + 200;
            if (take.Count > 0 && bytes + size > MaxHistoryLogBytes)
                break;
            take.Add(lines[i]);
            bytes += size;
        }

        // No gap and no duplicate: a batch whose oldest line shares its timestamp with a line
        // that was left above is pushed down, so the <c>from</c>/<c>to</c> window of the next
        // request (strictly between the two) reaches the unsent part of the burst. A batch
        // that covers only one timestamp is sent as it is; if it is rejected with
        // payload_too_large, it is counted as sent so it cannot block the transfer.
        var index = lines.Count - take.Count;
        // When the line just above the batch shares the oldest timestamp, the lines at that
        // timestamp are dropped from the batch, so the next request's window can cover the whole
        // burst. When every line in the batch has that timestamp, all lines of the burst are sent
        // together, newest first.
        if (index > 0 && lines[index - 1].Timestamp == take[^1].Timestamp)
        {
            var boundary = take[^1].Timestamp;
            var rest = take.Where(l => l.Timestamp != boundary).ToList();
            take = rest.Count > 0
                ? rest
                : lines.Where(l => l.Timestamp == boundary).Reverse().ToList();
        }
        return take;
    }

    private async Task HandleCommandAsync(JsonObject command, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (command["id"] is not JsonValue idValue || !idValue.TryGetValue(out long id))
            return;
        var kind = CloudLicenseSync.Text(command["command"]) ?? string.Empty;
        var parameters = command["params"] as JsonObject;

        // One-off operations are read locally, bounded and uploaded; the step is done after
        // the request has been settled.
        if (string.Equals(kind, "upload_full_log", StringComparison.Ordinal))
        {
            var ok = await UploadFullLogAsync(parameters, now, cancellationToken).ConfigureAwait(false);
            // The command's outcome is recorded straight away. There is no trigger to wait for, so
            // TriggerId is null.
            _outbox.AddPendingAck(new PendingAck(id, null, kind, now, ok ? "done" : "failed", ok ? null : "CLD-3003"));
            return;
        }

        // An unknown command is refused and reported back as failed.
        if (kind is not ("backup_now" or "restore_test_now" or "health_scan_now"))
        {
            CloudLog.CommandNotDone(_logger, id, Sanitize(kind), "CLD-3001");
            _outbox.AddPendingAck(new PendingAck(id, null, kind, now, "failed", "CLD-3001"));
            return;
        }

        // Without a named module, a health scan goes to the analysis module and the other
        // triggers to the backup module.
        var moduleId = CloudLicenseSync.Text(command["module"])
                   ?? (string.Equals(kind, "health_scan_now", StringComparison.Ordinal) ? "analysis" : "backup");
        StartCommand(id, kind, moduleId, parameters, now);
    }

    /// <summary>
    /// Turns one backend command into a local trigger, or records a refusal the
    /// backend hears about as "failed" and an error code.
    /// </summary>
    private void StartCommand(long id, string kind, string moduleId, JsonObject? parameters, DateTimeOffset now)
    {
        var config = _config();

        // What the decision aims at: the requested module, when it is enabled here.
        var module = _modules.FirstOrDefault(m => string.Equals(m.Id, moduleId, StringComparison.Ordinal));
        CloudCommandPlan? plan = null;
        // A module that is disabled or has no settings yields no plan and is refused with
        // CLD-3002.
        if (module is not null && config.IsModuleEnabled(module.Id) && config.Modules.TryGetValue(module.Id, out var moduleSettings))
        {
            plan = module.CloudCommandResolver?.Resolve(kind, parameters, moduleSettings);
        }
        if (plan is null)
        {
            CloudLog.CommandNotDone(_logger, id, Sanitize(kind), "CLD-3002");
            _outbox.AddPendingAck(new PendingAck(id, null, kind, now, "failed", "CLD-3002"));
            return;
        }

        // The null-forgiving operator holds because a plan can only be set when the module was
        // found.
        var triggerId = _inbox.Enqueue(module!.Id, plan.Job, plan.Parameters, now, "VelleTor Cloud");
        _outbox.AddPendingAck(new PendingAck(id, triggerId, kind, now));
        CloudLog.CommandStarted(_logger, id, kind, triggerId);
    }

    private void PollTriggerResponses(DateTimeOffset now)
    {
        foreach (var pending in _outbox.GetPendingAcks().Where(p => p.Status is null))
        {
            // A pending acknowledgement with no status and no trigger cannot settle, so it is
            // discarded.
            if (pending.TriggerId is not { } triggerId)
            {
                _outbox.RemovePendingAck(pending.CommandId);
                continue;
            }
            var response = _inbox.TryTakeResponse(triggerId);
            if (response is not null)
            {
                // A health scan that started exactly one run reports that run's id back.
                var runIds = response.Results
                    .Where(r => r.RunId is not null)
                    .Select(r => r.RunId!.Value)
                    .ToList();
                // The command counts as failed if the trigger was not accepted or if every job it
                // started ended in failure. An accepted trigger with no results counts as done.
                var failed = !response.Accepted || (response.Results.Count > 0 && response.Results.All(r => r.Status is JobStatus.Failed or JobStatus.Interrupted or JobStatus.Cancelled));
                var reportedRun = !failed && runIds.Count == 1 && string.Equals(pending.Command, "health_scan_now", StringComparison.Ordinal)
                    ? runIds[0]
                    : (Guid?)null;
                _outbox.SetAckOutcome(pending.CommandId, failed ? "failed" : "done", failed && !response.Accepted ? "CLD-3002" : null, reportedRun);
            }
            else if (now - pending.CreatedUtc > CommandLifetime)
            {
                _outbox.RemovePendingAck(pending.CommandId);
            }
        }
    }

    private async Task SendAcksAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        foreach (var pending in _outbox.GetPendingAcks().Where(p => p.Status is not null))
        {
            var body = new JsonObject { ["id"] = pending.CommandId, ["status"] = pending.Status! };
            if (pending.MessageCode is not null)
                body["message_code"] = pending.MessageCode;
            if (pending.AgentRunId is { } reportedRun)
                body["agent_run_id"] = reportedRun.ToString("D");

            var response = await _client.AckAsync(body, cancellationToken).ConfigureAwait(false);
            switch (response.Outcome)
            {
                case CloudOutcome.Ok:
                    Succeeded(now);
                    _outbox.RemovePendingAck(pending.CommandId);
                    break;
                case CloudOutcome.Rejected:
                    // Repeating an answer the backend already refused changes nothing.
                    CloudLog.AckDropped(_logger, pending.CommandId, response.ErrorCode ?? "rejected");
                    _outbox.RemovePendingAck(pending.CommandId);
                    break;
                default:
                    // Any other outcome stops the loop. The remaining acknowledgements stay queued
                    // for the next tick.
                    Fail(response, now);
                    return;
            }
        }
    }

    // --- failure handling ------------------------------------------------------------------

    private void Succeeded(DateTimeOffset now)
    {
        _failures = 0;
        _blockedUntil = DateTimeOffset.MinValue;
        _state.Update(s =>
        {
            s.LastSuccessUtc = now;
            s.LastErrorCode = null;
            s.LastErrorUtc = null;
        });
    }

    /// <summary>
    /// A failed call: a refused request stops the step, an invalid pairing asks for a new
    /// one, and connection trouble grows the back-off up to one hour with the reason kept.
    /// Returns false.
    /// </summary>
    private bool Fail(CloudResponse response, DateTimeOffset now)
    {
        var code = response.ToMessage()?.Code ?? "CLD-1003";
        switch (response.Outcome)
        {
            case CloudOutcome.Rejected:
            case CloudOutcome.DataUploadDisabled:
                // A rejection or disabled upload does not count toward back-off. Only connection
                // trouble does.
                return false;

            case CloudOutcome.Unauthorized:
            case CloudOutcome.Revoked:
                // The agent is no longer accepted: it needs a new pairing, and the
                // backend work ends.
                _state.Update(s =>
                {
                    s.NeedsPairing = true;
                    s.LastErrorCode = code;
                    s.LastErrorUtc = now;
                });
                _feed?.SetEnabled(false);
                CloudLog.NeedsPairing(_logger, code);
                return false;
        }

        // Consecutive failures are met with growing back-off.
        _failures++;
        // The first failure waits 1 min, the second 5 min, the third 15 min, and the fourth or
        // later 60 min.
        var backoff = Backoff[Math.Min(_failures - 1, Backoff.Length - 1)];
        _blockedUntil = now + backoff;
        _state.Update(s =>
        {
            s.LastErrorCode = code;
            s.LastErrorUtc = now;
        });
        var minutes = (int)backoff.TotalMinutes;
        Warn("fail", () => CloudLog.Failed(_logger, code, minutes));
        return false;
    }

    /// <summary>
    /// Turning data upload off drops the queued unsent runs.
    /// </summary>
    private void DropQueue()
    {
        if (_outbox.HasQueueState())
            _outbox.ClearRuns();
    }

    // --- helpers ---------------------------------------------------------------------------

    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastWarning = new(StringComparer.Ordinal);

    /// <summary>
    /// No log flood: a condition already logged under the same key stays silent for half an
    /// hour.
    /// </summary>
    private void Warn(string key, Action log)
    {
        var now = _clock.GetUtcNow();
        if (_lastWarning.TryGetValue(key, out var last) && now - last < WarningInterval)
            return;
        // The timestamp is set before logging, so a log call that throws still silences the key.
        _lastWarning[key] = now;
        log();
    }

    /// <summary>Shortens a value to 40 characters and cleans it for the log.</summary>
    private static string Sanitize(string text)
    {
        if (text.Length > 40)
            return CloudRunBuilder.Clean(text.Substring(0, 40));
        return CloudRunBuilder.Clean(text);
    }

    /// <summary>
    /// Sends the technical log of the requested window (one day by default, at most seven
    /// days back) in batches bounded by line count and size. Rejected batches are skipped;
    /// an unreachable host stops the transfer.
    /// </summary>
    private async Task<bool> UploadFullLogAsync(JsonObject? parameters, DateTimeOffset now, CancellationToken cancellationToken)
    {
        const int maxAllocLogLines = 5000;

        var to = CloudLicenseSync.ParseDate(parameters?["to"]) ?? now;
        var from = CloudLicenseSync.ParseDate(parameters?["from"]) ?? to.AddDays(-1);
        // The start is capped at seven days before now. The end is not limited.
        if (from < now.AddDays(-7))
            from = now.AddDays(-7);

        IReadOnlyList<CloudLogEntry> entries;
        try
        {
            entries = TechnicalLogReader.Read(_paths.LogDirectory, LogFilePrefix, from, to, maxAllocLogLines, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        var index = 0;
        while (index < entries.Count)
        {
            var take = new List<CloudLogEntry>();
            var bytes = 0;
            while (index < entries.Count && take.Count < MaxLogEntriesPerRequest
                                         && (take.Count == 0 || bytes + entries[index].Message.Length < MaxBodyBytes))
            {
                take.Add(entries[index]);
                bytes += entries[index].Message.Length + 100;
                index++;
            }

            var outcome = (await _client.LogsAsync(LogBody(take, true), cancellationToken).ConfigureAwait(false)).Outcome;
            // A rejected batch is skipped. Any other non-Ok outcome ends the upload as failed, and
            // the acknowledgement reports CLD-3003.
            if (outcome != CloudOutcome.Ok && outcome != CloudOutcome.Rejected)
                return false;
        }
        return true;
    }
}
