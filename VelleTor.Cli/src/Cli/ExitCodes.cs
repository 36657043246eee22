/*
 * Integer exit codes that CLI commands return, such as success, failure and usage.
 */
namespace VelleTor.Cli;

internal static class ExitCodes
{
    public const int Ok = 0;
    public const int Error = 1;
    public const int Usage = 2;
    public const int ServiceRunning = 3;
    public const int ServiceNotRunning = 3;
}
