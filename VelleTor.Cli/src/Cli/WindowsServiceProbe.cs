using System.ComponentModel;
using System.ServiceProcess;

namespace VelleTor.Cli;

/// <summary>
/// Asks the Windows service control manager for the state of the agent service. Where no service
/// manager answers (another OS, or a refused query) the state is Unknown.
/// </summary>
internal sealed class WindowsServiceProbe(string serviceName) : IServiceProbe
{
    /// <summary>The error the service control manager gives for a name it does not know.</summary>
    private const int ServiceDoesNotExist = 1060;

    public ServiceState GetState()
    {
        if (!OperatingSystem.IsWindows())
        {
            return ServiceState.Unknown;
        }

        try
        {
            using var controller = new ServiceController(serviceName);
            return controller.Status switch
            {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.StopPending
                    or ServiceControllerStatus.ContinuePending or ServiceControllerStatus.PausePending => ServiceState.Pending,
                _ => ServiceState.Unknown,
            };
        }
        catch (InvalidOperationException ex)
        {
            return ex.InnerException is Win32Exception { NativeErrorCode: ServiceDoesNotExist }
                ? ServiceState.NotInstalled
                : ServiceState.Unknown;
        }
    }
}
