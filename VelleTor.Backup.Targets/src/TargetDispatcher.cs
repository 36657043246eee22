/*
 * Sends one backup upload to every enabled target at once and returns one result per target.
 * DispatchAsync builds the manifest entry once and then awaits one RunTargetAsync task per target.
 * Each run creates the target and uploads through the shared retry pipeline. Then, under a lock
 * keyed by target id, it updates the manifest, applies retention and cleans up stale uploads. A
 * failure in creation or upload yields a Failed result, while a later failure only adds warnings
 * or details. The pipeline and the lock dictionary live on the instance, so every dispatch through
 * it shares them.
 */
using System.Collections.Concurrent;
using Polly;
using VelleTor.Core;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>
/// Sends one backup file to its configured repositories in parallel, as detached
/// tasks: a failure, or a slow remote, on one repository never delays or affects
/// the others once the upload has started. Each target gets its own connection,
/// then upload, manifest and retention work.
/// </summary>
public sealed class TargetDispatcher
{
    private readonly TargetDispatcherOptions _options;
    private readonly ResiliencePipeline _pipeline;
    /// <summary>
    /// One semaphore per target id, compared case-insensitively, so concurrent dispatches to "Nas"
    /// and "nas" still serialize their manifest read-modify-write.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _manifestLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Initializes a new instance of the <see cref="TargetDispatcher"/> class.</summary>
    public TargetDispatcher(TargetDispatcherOptions? options = null)
    {
        // Null options fall back to defaults, including the time provider used for retry delays
        // and durations.
        _options = options ?? new TargetDispatcherOptions();
        var retry = _options.Retry ?? new RetryOptions();
        // MaxAttempts counts the first try, so MaxAttempts 3 becomes MaxRetryAttempts 2. A value
        // of 1 or less gives the empty pipeline: exactly one attempt. Only exceptions that
        // IsTransient accepts trigger a retry.
        _pipeline = retry.MaxAttempts <= 1
            ? ResiliencePipeline.Empty
            : new ResiliencePipelineBuilder
            {
                TimeProvider = _options.TimeProvider,
            }.AddRetry(new Polly.Retry.RetryStrategyOptions
            {
                ShouldHandle = args => ValueTask.FromResult(
                    args.Outcome.Exception is { } ex && IsTransient(ex)),
                MaxRetryAttempts = retry.MaxAttempts - 1,
                Delay = retry.InitialDelay,
                MaxDelay = retry.MaxDelay,
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = retry.UseJitter,
            }).Build();
    }

    /// <summary>Sends one backup file to the given targets, in parallel.</summary>
    public async Task<DispatchResult> DispatchAsync(
        BackupUpload upload,
        IEnumerable<TargetOptions> targets,
        Func<TargetOptions, IBackupTarget> createTarget,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(upload);
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(createTarget);

        // Validation happens before any target is created, so a mismatched entry faults the whole
        // dispatch rather than producing per-target failures.
        var entry = PrepareEntry(upload);
        // Null and disabled targets are skipped without a result. ToList starts every run before
        // the await. With no enabled targets, the result holds an empty array.
        var tasks = targets.Where(t => t is not null && t.Enabled)
            .Select(t => RunTargetAsync(upload, entry, t, createTarget, cancellationToken))
            .ToList();
        // Each run turns its own errors into results. Only cancellation of the dispatch token, or
        // a cancellation while waiting for the manifest lock, escapes to fault this await.
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        return new DispatchResult(results);
    }

    /// <summary>
    /// Classifies exceptions for dispatcher retry. Injected clients may not know
    /// <see cref="TargetException"/>, so common transport exceptions also count.
    /// </summary>
    internal static bool IsTransient(Exception exception) => exception switch
    {
        TargetException t => t.IsTransient,
        OperationCanceledException => false,
        SdlException => false,
        IOException or System.Net.Http.HttpRequestException or TimeoutException => true,
        _ => false,
    };

    /// <summary>
    /// CreatedUtc comes from the parsed file name, not from the supplied entry. SizeBytes is read
    /// from the local file, so that file must exist when dispatch starts.
    /// </summary>
    private static ManifestEntry PrepareEntry(BackupUpload upload)
    {
        var entry = upload.Entry ?? throw new ArgumentException("Entry is required.", nameof(upload));
        if (!SdlFileName.TryParse(entry.FileName, out var parsed))
        {
            throw new ArgumentException(
                $"'{entry.FileName}' is not a VelleTor backup file name.", nameof(upload));
        }

        // Ordinal comparison means a server or database differing only in case is rejected.
        if (parsed.Type != entry.Type
            || !string.Equals(parsed.Server, entry.Server, StringComparison.Ordinal)
            || !string.Equals(parsed.Database, entry.Database, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"Manifest entry does not match file name '{entry.FileName}'.", nameof(upload));
        }

        // The same entry object is passed to every target run.
        return new ManifestEntry
        {
            FileName = entry.FileName,
            Server = entry.Server,
            Database = entry.Database,
            Type = entry.Type,
            CreatedUtc = parsed.CreatedUtc,
            SizeBytes = new FileInfo(upload.LocalFile).Length,
            BakSizeBytes = entry.BakSizeBytes,
            Sha256 = entry.Sha256,
            BaseFullFileName = entry.BaseFullFileName,
            FirstLsn = entry.FirstLsn,
            LastLsn = entry.LastLsn,
            JobId = entry.JobId,
            CopyOnly = entry.CopyOnly,
        };
    }

    private async Task<TargetUploadResult> RunTargetAsync(
        BackupUpload upload,
        ManifestEntry entry,
        TargetOptions options,
        Func<TargetOptions, IBackupTarget> createTarget,
        CancellationToken cancellationToken)
    {
        // Yielding first keeps a slow createTarget or a synchronous client call from running
        // inside the Select and holding up the other targets' start.
        await Task.Yield();

        var time = _options.TimeProvider;
        var start = time.GetTimestamp();
        var attempts = 0;
        // Blank ids become "?", and that value also keys the manifest lock, so all blank-id
        // targets share one lock.
        var id = string.IsNullOrWhiteSpace(options.Id) ? "?" : options.Id;

        IBackupTarget target;
        // The filter lets a real cancellation propagate but turns every other exception, including
        // a client's own OperationCanceledException, into a Failed result with zero attempts.
        try { target = createTarget(options); }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Failed(id, ex, attempts, time.GetElapsedTime(start));
        }

        // The target is disposed after maintenance and after the result is built, on success and
        // on failure alike.
        await using (target.ConfigureAwait(false))
        {
            try
            {
                await _pipeline.ExecuteAsync(async token =>
                {
                    // Counts every pipeline attempt. For example, two transient IOExceptions
                    // followed by a success report 3.
                    Interlocked.Increment(ref attempts);
                    await target.UploadAsync(upload.LocalFile, entry.FileName, token)
                        .ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Reached once retries are exhausted or the first error is not transient; no
                // manifest or retention work is done.
                return Failed(id, ex, attempts, time.GetElapsedTime(start));
            }

            var warnings = new List<LocalizedMessage>();
            var details = new List<string>();
            var deleted = new List<string>();
            // The lock covers only manifest, retention and cleanup, not the upload, so uploads to
            // the same repository can overlap.
            var manifestLock = _manifestLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            await manifestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await MaintainAsync(
                    target, entry, upload.Retention, warnings, details,
                    deleted, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                manifestLock.Release();
            }

            // Any warning downgrades the status. Technical details alone, such as a failed
            // cleanup, leave it Succeeded.
            return new TargetUploadResult(
                id,
                warnings.Count == 0 ? TargetStatus.Succeeded : TargetStatus.SucceededWithWarning,
                new LocalizedMessage("TGT-0001", id, entry.FileName),
                attempts,
                time.GetElapsedTime(start))
            {
                Warnings = warnings,
                DeletedFiles = deleted,
                TechnicalDetail = details.Count == 0 ? null : string.Join(Environment.NewLine, details),
            };
        }
    }

    private async Task MaintainAsync(
        IBackupTarget target,
        ManifestEntry entry,
        Func<ManifestEntry, RetentionPolicy>? retention,
        List<VelleTor.Core.Localization.LocalizedMessage> warnings,
        List<string> details,
        List<string> deleted,
        CancellationToken cancellationToken)
    {
        try
        {
            // The whole read-upsert-write is retried as one unit, so a retry rereads the current
            // manifest instead of writing a stale copy.
            await _pipeline.ExecuteAsync(async token =>
            {
                var manifest = await ManifestStore.ReadAsync(target, token).ConfigureAwait(false);
                manifest.Upsert(entry);
                await ManifestStore.WriteAsync(target, manifest, token).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A manifest failure skips retention and cleanup, so nothing is deleted against a
            // manifest that lacks the new file.
            AddWarning(target.Id, ex, warnings, details);
            return;
        }

        try
        {
            // A configured zone takes precedence over the time provider's local zone for retention
            // calculations.
            var zone = _options.TimeZone ?? _options.TimeProvider.LocalTimeZone;
            // Without a retention policy the outcome is empty, so nothing is deleted and no
            // warnings are added.
            var outcome = retention is null
                ? new RetentionOutcome(Array.Empty<RetentionDeletion>(), Array.Empty<string>(),
                    Array.Empty<LocalizedMessage>(), Array.Empty<string>())
                : await _pipeline.ExecuteAsync(async token =>
                    await RetentionExecutor.ApplyAsync(
                        target, retention, _options.TimeProvider.GetUtcNow(), zone, token)
                        .ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
            deleted.AddRange(outcome.Deleted.Select(d => d.FileName));
            warnings.AddRange(outcome.Warnings);
            details.AddRange(outcome.TechnicalDetails);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A retention failure becomes a warning but does not stop the stale-upload cleanup
            // below.
            AddWarning(target.Id, ex, warnings, details);
        }

        try
        {
            // Cleanup runs outside the retry pipeline. Its failure is recorded only as a technical
            // detail, so the status is unaffected.
            await target.CleanupIncompleteAsync(_options.StaleUploadAge, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            details.Add(Describe(target.Id, ex).Detail);
        }
    }

    private static void AddWarning(
        string id,
        Exception ex,
        List<VelleTor.Core.Localization.LocalizedMessage> warnings,
        List<string> details)
    {
        var (message, detail) = Describe(id, ex);
        warnings.Add(message);
        details.Add(detail);
    }

    private static TargetUploadResult Failed(
        string id,
        Exception ex,
        int attempts,
        TimeSpan duration)
    {
        var (message, detail) = Describe(id, ex);
        // A failed result carries no warnings or deleted files, only the message and the redacted
        // detail.
        return new TargetUploadResult(id, TargetStatus.Failed, message, attempts, duration)
        {
            TechnicalDetail = detail,
        };
    }

    /// <summary>
    /// Maps an exception to a safe localized message and a bounded technical
    /// chain, so one remote's failure never loses the evidence naming the cause
    /// while the dispatch result stays serializable and free of secrets.
    /// </summary>
    private static (LocalizedMessage Message, string Detail) Describe(
        string id,
        Exception ex)
    {
        // SdlException also matches TargetException, so target errors keep their own code. Any
        // other exception gets TGT-2017 with its type name, plus the bounded cause chain from
        // TargetException.Describe.
        return ex switch
        {
            // Keep the contained code and its redacted arguments, so per-target
            // diagnostics identify the failure instead of a generic target error.
            SdlException sdl => (
                new LocalizedMessage(sdl.UserMessage.Code,
                    sdl.UserMessage.Args.Select(SecretRedactor.Redact).ToArray()),
                SecretRedactor.Redact(sdl.Message)),
            _ => (
                new LocalizedMessage("TGT-2017", id, ex.GetType().Name),
                $"Target '{id}': {TargetException.Describe(ex)}"),
        };
    }
}
