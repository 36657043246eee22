using Spectre.Console;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;
using VelleTor.Core.Hosting;
using VelleTor.Core.Licensing;
using VelleTor.Core.Modules;
using VelleTor.Core.Notifications;

namespace VelleTor.Cli;

/// <summary>
/// Everything <see cref="CliApp.RunAsync"/> takes from outside the process: console, environment,
/// clock, modules, the service state and the ways out to the cloud and the mail server. Tests
/// replace single members; <see cref="CreateDefault"/> gives the real ones.
/// </summary>
internal sealed class CliDependencies
{
    public required IAnsiConsole Console { get; init; }

    public required IReadOnlyList<IModule> Modules { get; init; }

    public Func<string, string?> GetEnvironmentVariable { get; init; } = Environment.GetEnvironmentVariable;

    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>Only for tests (no network); null in production, where the cloud client keeps its own.</summary>
    public HttpClient? CloudHttp { get; init; }

    /// <summary>The zone times are shown in.</summary>
    public TimeZoneInfo TimeZone { get; init; } = TimeZoneInfo.Local;

    /// <summary>
    /// The licence of the root; the server id comes from the cloud state on each call, as in the
    /// agent environment.
    /// </summary>
    public Func<AgentPaths, TimeProvider, LicenseService> CreateLicense { get; init; } = (paths, clock)
        => LicenseService.Create(paths, clock, () => new CloudStateStore(paths.CloudStateFile).ServerId);

    /// <summary>Sends one mail at once, past the outbox queue.</summary>
    public Func<AgentEnvironment, Notification, CancellationToken, Task> SendTestMail { get; init; } = (environment, notification, ct)
        => environment.Outbox!.SendNowAsync(notification, ct);

    public IServiceProbe Service { get; init; } = new WindowsServiceProbe("VelleTor");

    /// <summary>How long a request may wait in the trigger inbox before it counts as not picked up.</summary>
    public TimeSpan PickupTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>The real console, the installed modules and the Windows service probe.</summary>
    public static CliDependencies CreateDefault() => new()
    {
        Console = AnsiConsole.Console,
        Modules = InstalledModules.Create(),
    };
}
