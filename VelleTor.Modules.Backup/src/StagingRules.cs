using VelleTor.Backup.Sql;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Pure decisions behind the staging configuration.
/// </summary>
public static class StagingRules
{
    /// <summary>
    /// Whether <paramref name="path"/> is a UNC network path. Device paths
    /// such as <c>\\?\C:\…</c> and <c>\\.\pipe\…</c> are explicitly not network paths.
    /// </summary>
    public static bool IsUnc(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string trimmed = path.Trim();
        if (!trimmed.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return false;
        }

        string[] parts = trimmed[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // At least two segments means server and share are both present; "\\server" by itself is
        // not counted as a network path.
        return parts.Length >= 2 && parts[0] is not ("?" or ".");
    }

    /// <summary>
    /// Whether a remote instance needs an explicit UNC staging share: a local folder is
    /// resolved on the <em>SQL server's</em> own disk, so the host would read from a
    /// different place than the instance wrote to.
    /// </summary>
    public static bool RequiresUnc(ServerInfo server, StagingOptions staging, string? localFolder, string localMachine)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(staging);

        // Only Windows hosts are checked, and a local instance shares the host's disk, so either
        // case needs no share.
        if (server.HostPlatform != HostPlatform.Windows || !server.IsRemote(localMachine))
        {
            return false;
        }

        // An explicit SqlServerPath, or a local folder that is already UNC, gives both sides a
        // path that resolves to the same place.
        return string.IsNullOrWhiteSpace(staging.SqlServerPath) && !IsUnc(localFolder);
    }
}
