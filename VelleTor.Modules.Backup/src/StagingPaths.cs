using VelleTor.Backup.Sql;
using VelleTor.Core.Config;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Where the staging files lie: the folder as the agent sees it, and the same file as SQL Server
/// sees it (<see cref="StagingOptions.SqlServerPath"/>).
/// </summary>
internal static class StagingPaths
{
    /// <summary>The configured staging folder; without one, the agent's own staging directory.</summary>
    public static string LocalFolder(BackupOptions options, AgentPaths paths) =>
        string.IsNullOrWhiteSpace(options.Staging.Path) ? paths.StagingDirectory : options.Staging.Path.Trim();

    /// <summary>
    /// The path SQL Server writes and reads <paramref name="fileName"/> at: under
    /// <see cref="StagingOptions.SqlServerPath"/> when set (in the server's own path style),
    /// else in <paramref name="staging"/> itself.
    /// </summary>
    public static string SqlServerFile(BackupOptions options, string staging, string fileName) =>
        string.IsNullOrWhiteSpace(options.Staging.SqlServerPath)
            ? Path.Combine(staging, fileName)
            : RestorePaths.Combine(options.Staging.SqlServerPath.Trim(), fileName);
}
