using VelleTor.Backup.Sql;
using VelleTor.Core.Security;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.Services;

/// <summary>
/// Whether the configured login may run the restore test: the SQL library's permission check over
/// the databases the jobs name, and what the screens say about its findings.
/// </summary>
public static class RestoreTestPermissions
{
    /// <summary>
    /// Checks the rights for the databases <paramref name="jobs"/> select; the database list is
    /// read from the server when <paramref name="known"/> is not given.
    /// </summary>
    public static async Task<PermissionReport> CheckAsync(
        SqlSetupService sql,
        SqlConnectionOptions connection,
        Func<string, Secret> resolver,
        IEnumerable<BackupJobOptions> jobs,
        IReadOnlyList<DatabaseInfo>? known = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sql);
        known ??= await sql.ListDatabasesAsync(connection, resolver, cancellationToken);
        return await sql.CheckPermissionsAsync(connection, resolver, DatabaseNames(jobs, known), cancellationToken);
    }

    /// <summary>The names of the databases the jobs select, as the backup selects them, each once.</summary>
    public static IReadOnlyList<string> DatabaseNames(IEnumerable<BackupJobOptions> jobs, IReadOnlyList<DatabaseInfo> known)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(known);
        return
        [
            .. jobs.Where(j => j is not null)
                .SelectMany(j => DatabaseSelector.Select(known, j.Databases).Selected)
                .Select(d => d.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase),
        ];
    }

    /// <summary>What the restore test lacks, for the prompt; null when it lacks nothing.</summary>
    public static PermissionNotice? Describe(PermissionReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var issues = RestoreTestIssues(report);
        if (issues.Count == 0)
            return null;
        return new PermissionNotice(
            Ui.Get("RestorePerm_Reason"),
            string.Join(Environment.NewLine, issues.Select(i => Ui.Message(i.Message))),
            Script(issues));
    }

    /// <summary>The prompt when the rights could not be checked at all.</summary>
    public static PermissionNotice CheckFailed(string message)
        => new(Ui.Get("RestorePerm_Reason"), Ui.Format("RestorePerm_CheckFailed", message), string.Empty);

    /// <summary>What the backup itself lacks (informational findings left out).</summary>
    public static IReadOnlyList<PermissionIssue> BackupIssues(PermissionReport report)
        => Issues(report, PermissionFeature.Backup);

    /// <summary>What the restore test lacks (informational findings left out).</summary>
    public static IReadOnlyList<PermissionIssue> RestoreTestIssues(PermissionReport report)
        => Issues(report, PermissionFeature.RestoreTest);

    /// <summary>The fix scripts of <paramref name="issues"/>, each once, in order.</summary>
    public static string Script(IEnumerable<PermissionIssue> issues)
        => string.Join("\n\n", issues.Select(i => i.FixScript).OfType<string>().Distinct(StringComparer.Ordinal));

    private static IReadOnlyList<PermissionIssue> Issues(PermissionReport report, PermissionFeature feature)
    {
        ArgumentNullException.ThrowIfNull(report);
        return [.. report.Issues.Where(i => i.Feature == feature && i.Severity != PermissionSeverity.Info)];
    }
}
