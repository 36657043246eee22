/*
 * Reports a service's current state through one call returning a ServiceState.
 */
namespace VelleTor.Cli;

internal interface IServiceProbe
{
    ServiceState GetState();
}

internal enum ServiceState
{
    NotInstalled,
    Stopped,
    Pending,
    Running,
    Unknown,
}
