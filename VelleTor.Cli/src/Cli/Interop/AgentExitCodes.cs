namespace VelleTor.Cli.Interop;

/// <summary>
/// Exit codes of the management commands (license, reset, log, notify). Ok and Error match
/// <see cref="ExitCodes"/>; UserAbort and Prerequisite sit above its usage (2) and service (3)
/// codes, so a script can tell a command that was not confirmed, or refused to run, from both.
/// </summary>
internal static class AgentExitCodes
{
    public const int Ok = 0;
    public const int Error = 1;

    /// <summary>A destructive command ran without <c>--yes</c>: it only explained and changed nothing.</summary>
    public const int UserAbort = 4;

    /// <summary>A precondition does not hold, e.g. the service is still installed or running.</summary>
    public const int Prerequisite = 5;
}
