using VelleTor.Backup.Targets;

namespace VelleTor.Modules.Backup;

/// <summary>What the backup jobs of one configuration share when they write to a target.</summary>
internal static class BackupJobs
{
    /// <summary>
    /// The retention of each manifest entry is that of the job that wrote it. An entry whose job
    /// is gone from the configuration gets no policy, and the planner keeps files without one.
    /// </summary>
    public static Func<ManifestEntry, RetentionPolicy> RetentionFor(BackupOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var jobs = options.Jobs.Where(j => j is not null && j.Kind.IsBackup())
            .GroupBy(j => j.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Retention, StringComparer.Ordinal);
        return entry => entry.JobId is { } id && jobs.TryGetValue(id, out var retention) ? retention : null!;
    }
}
