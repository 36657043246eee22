/*
 * Holds the backup module's settings: the SQL connection, compression, jobs, targets, staging
 * folders, alert thresholds and OAuth client settings. BackupJobOptions checks job ids against a
 * fixed pattern and resolves which enabled targets a job writes to. For copy jobs it also picks a
 * single source target, either an explicitly named one or the best of those used by enabled backup
 * jobs. Schedules are parsed only on demand through ScheduleSpec.
 */
using System.Text.Json.Serialization;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core.Modules;

namespace VelleTor.Modules.Backup;

public sealed class BackupOptions : ModuleOptions
{
    public const string MasterKeySecretName = "backup.masterKey";
    public const string SqlPasswordSecretName = "backup.sql.password";

    /// <summary>
    /// The schema version is set in the constructor, so deserialized options keep 3 unless the JSON
    /// carries its own value.
    /// </summary>
    public BackupOptions() => SchemaVersion = 3;

    public SqlConnectionOptions Connection { get; set; } = new();

    public bool UseSqlCompression { get; set; }

    public List<BackupJobOptions> Jobs { get; set; } = [];

    public List<TargetOptions> Targets { get; set; } = [];

    public StagingOptions Staging { get; set; } = new();

    public AlertOptions Alerts { get; set; } = new();

    /// <summary>
    /// This pins the JSON key to "oauth"; a camelCase naming policy would otherwise produce
    /// "oAuth".
    /// </summary>
    [JsonPropertyName("oauth")]
    public OAuthOptions OAuth { get; set; } = new();

    /// <summary>
    /// Matching is ordinal and case-sensitive. With duplicate ids the first job wins, and an
    /// unknown id gives null.
    /// </summary>
    public BackupJobOptions? FindJob(string id) =>
        Jobs.FirstOrDefault(j => string.Equals(j.Id, id, StringComparison.Ordinal));
}

/// <summary>Одна задача резервного копирования.</summary>
public sealed class BackupJobOptions
{
    /// <summary>
    /// This matches the regex: one leading character plus at most 31 more.
    /// </summary>
    public const int MaxIdLength = 32;
    public const int DefaultMaxDurationMinutes = 240;
    public const int MinMaxDurationMinutes = 15;
    public const int MaxMaxDurationMinutes = 1440;
    public const string DefaultRestoreTestSchedule = "0 4 * * 0";

    /// <summary>
    /// An id must start with a lowercase letter or digit and may continue with lowercase letters,
    /// digits, "_" or "-". For example, "nightly-full" passes, while "Nightly" and "_x" fail. A
    /// match running longer than one second throws a timeout exception.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IdPattern = new(
        "^[a-z0-9][a-z0-9_-]{0,31}$",
        System.Text.RegularExpressions.RegexOptions.ExplicitCapture
        | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public JobKind Kind { get; set; }

    public DatabaseSelection Databases { get; set; } = new();

    public string Schedule { get; set; } = "0 2 * * *";

    public List<string> TargetIds { get; set; } = [];

    /// <summary>Источник копии существующей резервной копии. Пустое значение выбирает назначение резервных задач, предпочитая локальный диск.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceTargetId { get; set; }

    /// <summary>Предельная длительность в минутах; пусто — значение по умолчанию.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxDurationMinutes { get; set; }

    /// <summary>
    /// A null value gives 240; a set value is returned unchanged.
    /// </summary>
    public int EffectiveMaxDurationMinutes => MaxDurationMinutes ?? DefaultMaxDurationMinutes;

    public RetentionPolicy Retention { get; set; } = new();

    /// <summary>
    /// An explicit id is trimmed and must name an enabled target, otherwise the result is null with
    /// no automatic fallback. Without one, targets of enabled backup jobs are collected in job
    /// order and the first Local is chosen, then the first Unc, then the first non-cloud target,
    /// then any. Example: job A with [GoogleDrive g1, Unc u1] and job B with [Local l1] gives l1.
    /// </summary>
    public TargetOptions? ResolveSourceTarget(BackupOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!string.IsNullOrWhiteSpace(SourceTargetId))
            return options.Targets.FirstOrDefault(t => t is not null && t.Enabled
                && string.Equals(t.Id, SourceTargetId.Trim(), StringComparison.Ordinal));
        var candidates = new List<TargetOptions>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // HashSet.Add returns false for an id already seen, so a target shared by several jobs is
        // kept once, at its first position.
        foreach (var backupJob in options.Jobs.Where(j => j is not null && j.Enabled && j.Kind.IsBackup()))
            foreach (var target in backupJob.ResolveTargets(options.Targets).Where(t => seen.Add(t.Id)))
                candidates.Add(target);

        return candidates.FirstOrDefault(t => t.Type == TargetType.Local)
            ?? candidates.FirstOrDefault(t => t.Type == TargetType.Unc)
            ?? candidates.FirstOrDefault(t => !IsCloudDrive(t.Type))
            ?? candidates.FirstOrDefault();
    }

    private static bool IsCloudDrive(TargetType type) =>
        type is TargetType.GoogleDrive or TargetType.OneDrive;

    /// <summary>
    /// "watchdog" and "startup-cleanup" match the pattern, so they are excluded by name. Null or
    /// empty input returns false.
    /// </summary>
    public static bool IsValidId(string? id) =>
        !string.IsNullOrEmpty(id) && IdPattern.IsMatch(id)
        && !string.Equals(id, "watchdog", StringComparison.Ordinal)
        && !string.Equals(id, "startup-cleanup", StringComparison.Ordinal);

    /// <summary>
    /// An empty TargetIds list selects every enabled target. Unknown ids are ignored, and the
    /// result follows the order of the input, not of TargetIds.
    /// </summary>
    public IReadOnlyList<TargetOptions> ResolveTargets(IEnumerable<TargetOptions> all)
        => all.Where(t => t is not null && t.Enabled
            && (TargetIds.Count == 0 || TargetIds.Contains(t.Id, StringComparer.Ordinal))).ToList();

    /// <summary>
    /// Returns null when the schedule text cannot be parsed.
    /// </summary>
    public ScheduleSpec? ParseSchedule() => ScheduleSpec.TryParse(Schedule, out var spec) ? spec : null;
}

public sealed class StagingOptions
{
    public string? Path { get; set; }

    /// <summary>Тот же staging с точки зрения служебной учётной записи SQL Server.</summary>
    public string? SqlServerPath { get; set; }

    public int ReserveFreeSpaceGb { get; set; } = 2;
}

public sealed class OAuthOptions
{
    public GoogleOAuthOptions Google { get; set; } = new();

    public MicrosoftOAuthOptions Microsoft { get; set; } = new();
}

public sealed class GoogleOAuthOptions
{
    public string? ClientId { get; set; }

    public string? ClientSecretSecretName { get; set; }
}

public sealed class MicrosoftOAuthOptions
{
    public string? ClientId { get; set; }
}

/// <summary>Пороги аварийных писем.</summary>
public sealed class AlertOptions
{
    /// <summary>
    /// Defaults are 26 hours for full backups and 60 minutes for log backups.
    /// </summary>
    public int FullMaxAgeHours { get; set; } = 26;

    public int LogMaxAgeMinutes { get; set; } = 60;
}
