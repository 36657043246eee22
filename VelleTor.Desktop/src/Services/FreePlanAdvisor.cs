using VelleTor.Core.Config;
using VelleTor.Core.Licensing;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.Services;

/// <summary>
/// Which backup jobs the free plan stops, by the same rule the agent applies
/// (<see cref="BackupJobRules.FreePlanJobIds"/> with the protected jobs of an upgrade).
/// </summary>
public sealed class FreePlanAdvisor
{
    private readonly ProtectedJobStore _protected;
    private readonly Func<LicenseState> _license;

    private FreePlanAdvisor(ProtectedJobStore protectedJobs, Func<LicenseState> license)
    {
        _protected = protectedJobs;
        _license = license;
    }

    /// <summary>The advisor for a data root; the licence is read on each question.</summary>
    public static FreePlanAdvisor ForPaths(AgentPaths paths, Func<LicenseState> license)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(license);
        return new FreePlanAdvisor(ProtectedJobStore.ForRoot(paths.Root), license);
    }

    /// <summary>
    /// The ids of the backup jobs that do not run under the current licence; empty when the
    /// licence covers the backup module.
    /// </summary>
    public IReadOnlySet<string> LimitedJobIds(BackupOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!_license().FreeLimitsApply(BackupModule.ModuleId))
            return new HashSet<string>(StringComparer.Ordinal);
        var runs = BackupJobRules.FreePlanJobIds(options, _protected.Ids);
        return options.Jobs
            .Where(j => j is not null && j.Kind.IsBackup() && !runs.Contains(j.Id))
            .Select(j => j.Id)
            .ToHashSet(StringComparer.Ordinal);
    }
}
