/*
 * Defines the fixed message ids of the backup module and the resource manager that goes with them.
 * The ids are grouped by their thousands digit: 1xxx for configuration errors, 2xxx for results
 * (21xx for staging), 3xxx for required mail, 4xxx for default job names and 5xxx for the run log.
 * Every id here starts with the Prefix value followed by a hyphen.
 */
namespace VelleTor.Modules.Backup;

/// <summary>
/// Стабильные id сообщений модуля бэкапа.
/// </summary>
public static class BackupMessages
{
    /// <summary>
    /// Each id constant below is this prefix, a hyphen and a four-digit number.
    /// </summary>
    public const string Prefix = "BKP";

    // Ошибки конфигурации
    public const string NoDatabaseSelected = "BKP-1001";
    /// <summary>
    /// The numbering has gaps, for example 1003–1005 and 1016–1019. Because ids are stable, a new
    /// message takes an unused number instead of shifting the existing ones.
    /// </summary>
    public const string NothingScheduled = "BKP-1002";
    public const string NoTarget = "BKP-1006";
    public const string StagingMustBeShared = "BKP-1007";
    public const string JobIdInvalid = "BKP-1008";
    public const string JobIdDuplicate = "BKP-1009";
    public const string JobNameMissing = "BKP-1010";
    public const string JobNameDuplicate = "BKP-1011";
    public const string JobNoTarget = "BKP-1012";
    public const string JobTargetUnknown = "BKP-1013";
    public const string JobScheduleInvalid = "BKP-1014";
    public const string JobRetentionInvalid = "BKP-1015";
    public const string LogJobSimpleDatabases = "BKP-1020";
    public const string JobTargetWithoutFull = "BKP-1021";
    public const string NoFullJob = "BKP-1022";

    // Результаты
    public const string FullCompleted = "BKP-2001";
    public const string DiffCompleted = "BKP-2002";
    public const string LogCompleted = "BKP-2003";
    public const string PartiallyCopied = "BKP-2004";
    public const string NotCopied = "BKP-2005";
    public const string JobNoUsableTarget = "BKP-2006";
    public const string ManualFullCopyOnlyNote = "BKP-2007";
    public const string ManualFullRegularNote = "BKP-2008";

    // Staging
    public const string StagingSpaceLow = "BKP-2101";
    /// <summary>
    /// Staging messages use the 2100 block, so they stay apart from the plain results 2001–2008.
    /// </summary>
    public const string StagingFileMissing = "BKP-2102";
    public const string StagingFolderUnavailable = "BKP-2103";

    // Обязательные письма
    public const string PartialCopySubject = "BKP-3001";
    public const string LateSubject = "BKP-3002";
    public const string FullLate = "BKP-3003";
    public const string LogLate = "BKP-3004";
    public const string FullNeverTaken = "BKP-3005";

    // Имена задач по умолчанию
    public const string DefaultNameFull = "BKP-4001";
    public const string DefaultNameDiff = "BKP-4002";
    public const string DefaultNameLog = "BKP-4003";

    // Журнал запуска
    public const string LogServer = "BKP-5001";
    public const string LogSqlServiceAccount = "BKP-5002";
    public const string LogSqlServiceAccountUnknown = "BKP-5003";
    public const string LogAgentAccount = "BKP-5004";
    public const string LogStaging = "BKP-5005";
    public const string LogStagingUnknownSpace = "BKP-5006";
    public const string LogCompressionUsed = "BKP-5007";
    public const string LogCompressionOff = "BKP-5008";
    public const string LogCompressionUnsupported = "BKP-5009";
    public const string LogTargets = "BKP-5010";
    /// <summary>
    /// Run-log ids jump from 5010 to 5020 and then to 5030, which groups server setup, database
    /// state and per-step progress.
    /// </summary>
    public const string LogRecoveryModel = "BKP-5020";
    public const string LogChain = "BKP-5021";
    public const string LogSqlBackupStart = "BKP-5030";
    public const string LogSqlBackupDone = "BKP-5031";
    public const string LogVerifyStart = "BKP-5032";
    public const string LogVerifyDone = "BKP-5033";
    public const string LogPackageStart = "BKP-5034";
    public const string LogPackageDone = "BKP-5035";
    public const string LogCopyStart = "BKP-5036";
    public const string LogTargetDone = "BKP-5037";
    public const string LogTargetFailed = "BKP-5038";
    public const string LogRetention = "BKP-5039";
    public const string LogRowCountsRead = "BKP-5040";
    public const string LogRowCountsFailed = "BKP-5041";
    public const string LogRowCountsIncomplete = "BKP-5042";

    /// <summary>
    /// The ResourceManager looks up resources by this base name in the module's own assembly. It
    /// falls back to the neutral culture when the current UI culture has no resource set.
    /// </summary>
    public static readonly System.Resources.ResourceManager Resources =
        new("VelleTor.Modules.Backup.Resources.BackupMessages", typeof(BackupMessages).Assembly);
}
