namespace VelleTor.Backup.Targets;

/// <summary>
/// File access as the account the process runs as: Local Service for the agent, the signed-in
/// user for the desktop and the CLI.
/// </summary>
public sealed class ServiceAccountContext : IFileAccessContext
{
    /// <inheritdoc/>
    public string AccountName { get; } = OperatingSystem.IsWindows()
        ? $@"{Environment.UserDomainName}\{Environment.UserName}"
        : Environment.UserName;

    /// <inheritdoc/>
    public Task<T> RunAsync<T>(Func<Task<T>> action) => action();

    /// <inheritdoc/>
    public void Dispose()
    {
        // Nothing is held: the process's own account needs no logon.
    }
}
