using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelleTor.Core;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;
using VelleTor.Core.Hosting;
using VelleTor.Core.Modules;

namespace VelleTor.Agent;

/// <summary>
/// Runs the platform as a Windows service. On start it builds an
/// <see cref="AgentEnvironment"/> and runs its scheduler; when the
/// configuration file changes it cancels the scheduler and starts over.
/// </summary>
public sealed partial class AgentService(
    AgentPaths paths,
    IReadOnlyList<IModule> modules,
    ILoggerFactory loggerFactory,
    ILogger<AgentService> logger,
    CloudLogFeed? cloudLogFeed = null) : BackgroundService
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Startup messages are always formatted in English, whatever culture the service account runs
    /// under.
    /// </summary>
    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en");

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "VelleTor agent {Version} starting")]
    private static partial void LogStarting(ILogger logger, string version);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Scheduled jobs: {Jobs}")]
    private static partial void LogScheduled(ILogger logger, string jobs);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Configuration is invalid: {Error}")]
    private static partial void LogInvalidConfig(ILogger logger, string error);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Agent could not start: {Error}. Retrying in one minute.")]
    private static partial void LogStartFailed(ILogger logger, string error);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Configuration changed; reloading")]
    private static partial void LogReloading(ILogger logger);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "VelleTor agent stopped")]
    private static partial void LogStopped(ILogger logger);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The config watcher needs the root directory to exist, even
        // when config.json does not.
        Directory.CreateDirectory(paths.Root);

        var version = typeof(AgentService).Assembly.GetName().Version?.ToString() ?? "?";
        LogStarting(logger, version);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancelled either by a config file change or by service stop; one token ends the
            // current environment for both.
            using var configChanged = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // The watcher is created before loading, so an edit made while the file is being read
            // still triggers a reload.
            using var watcher = WatchConfig(configChanged);
            try
            {
                using var environment = AgentEnvironment.Load(
                    paths,
                    modules,
                    loggerFactory);

                var invalid = environment.Validate();
                if (invalid.Count > 0)
                {
                    foreach (var error in invalid)
                        LogInvalidConfig(logger, environment.Catalog.Format(error, EnglishCulture));
                    // Retry after a minute, or sooner when the file
                    // changes: a human is fixing it.
                    await Task.Delay(RetryDelay, configChanged.Token)
                        .ConfigureAwait(false);
                    // Skips the scheduler; the using declarations dispose the environment and
                    // watcher before the next attempt.
                    continue;
                }

                var scheduler = environment.CreateScheduler();
                var jobs = string.Join(", ", environment.BuildSchedule()
                    .Select(job => $"{job.Key} [{job.Definition.Schedule}]"));
                LogScheduled(logger, jobs);

                // A separate linked source lets sync be stopped on its own after the scheduler
                // returns, without cancelling configChanged.
                using var syncStop = CancellationTokenSource.CreateLinkedTokenSource(configChanged.Token);
                var sync = environment.CreateCloudSync(cloudLogFeed);
                // Without a sync loop the feed must not keep buffering
                // log lines.
                if (sync is null)
                    cloudLogFeed?.SetEnabled(false);

                var syncTask = sync is null
                    ? Task.CompletedTask
                    : Task.Run(() => sync.RunAsync(syncStop.Token));
                try
                {
                    // The scheduler gets both tokens so it can tell a reload from a service stop.
                    await scheduler.RunAsync(configChanged.Token, stoppingToken)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Stop syncing before the environment is disposed.
                    await syncStop.CancelAsync().ConfigureAwait(false);
                    // Waiting here keeps the sync loop from touching the environment after the
                    // using block disposes it.
                    await syncTask.ConfigureAwait(false);
                    // Turned off after every run, so the feed never buffers between environments;
                    // each run's sync decides afresh.
                    cloudLogFeed?.SetEnabled(false);
                }

                // When the scheduler returns without a stop request, only a config change can have
                // ended it.
                if (!stoppingToken.IsCancellationRequested)
                    LogReloading(logger);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                LogStartFailed(logger, error.Message);
                // A delay cancelled by an edit retries at once; one cancelled by stop leaves the
                // loop.
                await DelayQuietly(configChanged.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (configChanged.IsCancellationRequested
                && !stoppingToken.IsCancellationRequested)
            {
                LogReloading(logger);
            }
        }

        LogStopped(logger);
    }

    /// <summary>
    /// Cancels the current environment when config.json is changed,
    /// created or renamed.
    /// </summary>
    private FileSystemWatcher WatchConfig(CancellationTokenSource changed)
    {
        var watcher = new FileSystemWatcher(paths.Root, Path.GetFileName(paths.ConfigFile))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                | NotifyFilters.LastWrite
        };
        void Trip(object? sender, FileSystemEventArgs e)
        {
            try
            {
                // Events can fire on a thread pool thread after this pass disposed the source.
                changed.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The environment already finished; the next one will be
                // built from the file without needing this watcher.
            }
        }
        watcher.Changed += Trip;
        watcher.Created += Trip;
        // Renamed has its own event args type, so it needs a wrapper instead of the shared
        // handler.
        watcher.Renamed += (sender, e) => Trip(sender, e);
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    private static async Task DelayQuietly(CancellationToken token)
    {
        try
        {
            await Task.Delay(RetryDelay, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Both the delay and its cancel exit the same way: let the
            // loop see the (now stopping or reloading) token.
        }
    }
}
