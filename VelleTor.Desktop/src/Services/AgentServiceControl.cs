using System.ComponentModel;
using System.ServiceProcess;

namespace VelleTor.Desktop.Services;

/// <summary>The state of the agent service, as the service control manager reports it.</summary>
public enum AgentServiceState
{
    /// <summary>No service manager answered (another OS, or a refused query).</summary>
    Unknown,

    /// <summary>The service is not installed.</summary>
    NotInstalled,

    /// <summary>Installed and stopped.</summary>
    Stopped,

    /// <summary>Starting, stopping, pausing or continuing.</summary>
    Pending,

    /// <summary>Running.</summary>
    Running,
}

/// <summary>
/// Reads and changes the state of the agent service "VelleTor" through the service control manager.
/// </summary>
public sealed class AgentServiceControl
{
    /// <summary>The name the agent service is installed under.</summary>
    public const string ServiceName = "VelleTor";

    /// <summary>How long a start or stop may take before it counts as failed.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>The error the service control manager gives for a name it does not know.</summary>
    private const int ServiceDoesNotExist = 1060;

    /// <summary>The service's state right now.</summary>
    public AgentServiceState GetState()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            return controller.Status switch
            {
                ServiceControllerStatus.Running => AgentServiceState.Running,
                ServiceControllerStatus.Stopped => AgentServiceState.Stopped,
                ServiceControllerStatus.Paused => AgentServiceState.Unknown,
                _ => AgentServiceState.Pending,
            };
        }
        catch (InvalidOperationException ex)
        {
            return ex.InnerException is Win32Exception { NativeErrorCode: ServiceDoesNotExist }
                ? AgentServiceState.NotInstalled
                : AgentServiceState.Unknown;
        }
    }

    /// <summary>Starts the service and waits until it runs.</summary>
    public Task StartAsync() => Task.Run(() =>
    {
        using var controller = new ServiceController(ServiceName);
        controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, Timeout);
    });

    /// <summary>Stops the service and waits until it has stopped.</summary>
    public Task StopAsync() => Task.Run(() =>
    {
        using var controller = new ServiceController(ServiceName);
        controller.Stop();
        controller.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
    });

    /// <summary>Stops the service, then starts it again, so it reads the new settings.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }
}
