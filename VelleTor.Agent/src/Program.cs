using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Serilog;
using VelleTor;
using VelleTor.Agent;
using VelleTor.Core.Config;
using VelleTor.Core.Cloud;
using VelleTor.Core.Logging;

// Paths are resolved from the service environment.
var paths = new AgentPaths(
    Environment.GetEnvironmentVariable("VELLETOR_ROOT"));
// The bootstrap logger writes here before the host exists, so the directory must be present first.
Directory.CreateDirectory(paths.LogDirectory);

// One bootstrap logger exists before configuration might fail; the
// host takes it over on success. File logging therefore starts before
// any configuration can break it.
var cloudLogFeed = new CloudLogFeed();
Log.Logger = AgentLogging.Create(paths.LogDirectory, "agent", cloudFeed: cloudLogFeed);
try
{
    var builder = Host.CreateApplicationBuilder(args);
    builder.Services.AddWindowsService(options =>
    {
        // The name Windows registers (sc query VelleTor).
        options.ServiceName = "VelleTor";
    });

    // Serilog replaces the default providers: every log line, from
    // the agent and from every module, lands in the one shared file.
    // The event log receives warnings and above only, so Cloud and
    // status problems stay diagnosable from Application Event Viewer.
    builder.Logging.ClearProviders();
    // dispose: false leaves the static logger alive after the host stops, so the fatal line and
    // the final flush below still have somewhere to write.
    builder.Logging.AddSerilog(Log.Logger, dispose: false);
    // Only where the OS has an event log: elsewhere the provider throws when the first logger
    // is made, and the file log alone carries the story.
    if (OperatingSystem.IsWindows())
    {
        builder.Logging.AddEventLog(settings =>
        {
            // One source for the whole product; the log file carries the
            // full story.
            settings.SourceName = "VelleTor";
        });
        // Only the event log provider is filtered; the Serilog file still receives every level.
        builder.Logging.AddFilter<EventLogLoggerProvider>(
            level => level >= LogLevel.Warning);
    }

    builder.Services.AddSingleton(paths);
    builder.Services.AddSingleton(cloudLogFeed);
    // The module list is built once at startup and shared across every reload, so a config change
    // never recreates modules or reopens the vault.
    builder.Services.AddSingleton(InstalledModules.Create(paths));
    builder.Services.AddHostedService<AgentService>();
    builder.Services.Configure<HostOptions>(options =>
    {
        // Leaves room for the last status upload to finish on stop —
        // otherwise the process can be killed while it is still in
        // flight and stop looks stuck.
        options.ShutdownTimeout = TimeSpan.FromSeconds(90);
    });

    await builder.Build().RunAsync().ConfigureAwait(false);
}
catch (Exception error)
{
    Log.Fatal(error, "Agent terminated unexpectedly");
    // A nonzero exit code lets the service control manager treat the stop as a failure.
    Environment.ExitCode = 1;
}
finally
{
    // Runs on success and failure alike, so buffered lines reach the file before the process
    // exits.
    await Log.CloseAndFlushAsync().ConfigureAwait(false);
}
