using System.Linq;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

/// <summary>
/// One permission or capability finding. Immutable.
/// </summary>
/// <param name="Severity">Finding severity.</param>
/// <param name="Message">Localized human-readable message.</param>
/// <param name="FixScript">Exact T-SQL the operator would run to correct the finding, or null.</param>
/// <param name="DatabaseName">Concerned database, or null for login/instance-level findings.</param>
/// <param name="Feature">Capability the finding guards.</param>
public sealed record PermissionIssue(
    PermissionSeverity Severity,
    LocalizedMessage Message,
    string? FixScript,
    string? DatabaseName = null,
    PermissionFeature Feature = PermissionFeature.Backup);

/// <summary>
/// Permission/capability report. Immutable.
/// </summary>
/// <param name="LoginName">Login the findings are evaluated for.</param>
/// <param name="IsSysadmin">Whether the login is sysadmin.</param>
/// <param name="Issues">Findings.</param>
public sealed record PermissionReport(string LoginName, bool IsSysadmin, IReadOnlyList<PermissionIssue> Issues)
{
    /// <summary>True when any finding is <see cref="PermissionSeverity.Required"/>.</summary>
    public bool HasRequiredIssues => Issues.Any(i => i.Severity == PermissionSeverity.Required);

    /// <summary>True when any restore-test finding is at least Optional.</summary>
    public bool HasRestoreTestIssues => Issues.Any(i => i.Feature == PermissionFeature.RestoreTest && i.Severity != PermissionSeverity.Info);
}
