/*
 * Defines the catalog IDs that the SQL backup code attaches to its messages, together with the
 * ResourceManager for their localized texts. The IDs are grouped by range: SQL-10xx for connection
 * and database access, SQL-11xx for backup and verify, SQL-12xx for restore and test restore,
 * SQL-20xx for skip and escalation notices, and SQL-30xx for permission checks. Because the values
 * are public constants, the compiler copies them into every referencing assembly. Changing one
 * therefore requires rebuilding consumers and keeping the matching resource entries aligned.
 */
using System.Resources;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Catalog message IDs for SQL backup, verify and restore. Consumers show localized text by ID instead of raw SQL error text.
/// </summary>
public static class SqlMessages
{
    /// <summary>
    /// Connection and database-access IDs, used by the translator for login, reachability, timeout,
    /// certificate and database-state errors.
    /// </summary>
    public const string LoginFailed = "SQL-1001";
    public const string ServerUnreachable = "SQL-1002";
    public const string Timeout = "SQL-1003";
    public const string CertificateRejected = "SQL-1004";
    public const string UnsupportedVersion = "SQL-1005";
    public const string UnsupportedEdition = "SQL-1006";
    public const string ConnectionSettingInvalid = "SQL-1007";
    public const string DatabaseUnavailable = "SQL-1008";
    public const string DatabaseNoAccess = "SQL-1009";
    /// <summary>
    /// Backup-device and backup-run IDs. The share variants at 1116 and 1117 are chosen for UNC
    /// paths.
    /// </summary>
    public const string BackupDeviceAccessDenied = "SQL-1101";
    public const string BackupDeviceDiskFull = "SQL-1102";
    public const string BackupDeviceFolderMissing = "SQL-1103";
    public const string BackupDeviceOsError = "SQL-1104";
    public const string BackupFailed = "SQL-1105";
    public const string LogBackupWithoutFull = "SQL-1106";
    public const string LogBackupInSimpleRecovery = "SQL-1107";
    public const string PermissionDenied = "SQL-1108";
    public const string VerifyFailed = "SQL-1109";
    public const string StoppedOnServer = "SQL-1110";
    public const string ConcurrentBackup = "SQL-1111";
    public const string DifferentialWithoutBase = "SQL-1112";
    public const string CompressionNotSupported = "SQL-1113";
    public const string BackupHistoryMissing = "SQL-1114";
    public const string VerifyPermissionDenied = "SQL-1115";
    public const string BackupShareNotFound = "SQL-1116";
    public const string BackupShareAccessDenied = "SQL-1117";
    /// <summary>
    /// Restore and test-restore IDs.
    /// </summary>
    public const string RestoreFailed = "SQL-1201";
    public const string RestoreBackupUnreadable = "SQL-1202";
    public const string RestoreInsufficientSpace = "SQL-1203";
    public const string RestoreChainBroken = "SQL-1204";
    public const string CheckDbFailed = "SQL-1205";
    public const string TestDatabaseDropFailed = "SQL-1206";
    public const string RestoreFileNotFound = "SQL-1207";
    /// <summary>Not enough disk space on the restore server for the restored database.</summary>
    public const string RestoreDiskFull = "SQL-1208";
    public const string RestoreTestNeedsSysadmin = "SQL-1210";
    /// <summary>
    /// Final fallback in the generic mapping, which carries only the SQL error number as its
    /// argument.
    /// </summary>
    public const string UnexpectedSqlError = "SQL-1199";

    /// <summary>
    /// Notices about databases that were skipped or about backup types that were escalated.
    /// </summary>
    public const string LogSkippedSimpleRecovery = "SQL-2001";
    public const string LogEscalatedChainNotStarted = "SQL-2002";
    public const string DifferentialEscalatedForeignBase = "SQL-2003";
    public const string LogEscalatedForeignLog = "SQL-2004";
    public const string DifferentialEscalatedNoBase = "SQL-2005";
    public const string LogEscalatedNoOwnFull = "SQL-2006";
    public const string SkippedNotOnline = "SQL-2007";
    public const string SkippedStandby = "SQL-2008";
    public const string SkippedNotPreferredReplica = "SQL-2009";
    public const string SkippedNotFound = "SQL-2010";
    public const string CompressionUnavailable = "SQL-2011";
    public const string SkippedSingleUser = "SQL-2012";
    public const string SkippedSnapshot = "SQL-2013";
    public const string SkippedTempDb = "SQL-2014";
    public const string SkippedSecondaryReplica = "SQL-2015";
    public const string DifferentialEscalatedMaster = "SQL-2016";
    public const string LogEscalatedUnknownLog = "SQL-2017";

    /// <summary>
    /// IDs reported by permission checks.
    /// </summary>
    public const string PermissionSysadmin = "SQL-3001";
    public const string PermissionBackupMissing = "SQL-3002";
    public const string PermissionCreateDatabaseMissing = "SQL-3003";
    public const string PermissionMsdbMissing = "SQL-3004";
    public const string PermissionViewServerStateMissing = "SQL-3005";
    public const string PermissionNewDatabases = "SQL-3006";
    public const string PermissionDatabaseNotCheckable = "SQL-3007";
    public const string PermissionViewDefinitionMissing = "SQL-3008";
    public const string PermissionRestoreTestMissing = "SQL-3009";

    /// <summary>
    /// Matches the leading segment of every ID declared in this class.
    /// </summary>
    public const string Prefix = "SQL";

    /// <summary>
    /// Created once when the type is initialized and shared by all callers. It resolves texts for
    /// the base name from this assembly and from any culture-specific satellite assemblies.
    /// </summary>
    public static readonly ResourceManager Resources = new("VelleTor.Backup.Sql.Resources.SqlMessages", typeof(SqlMessages).Assembly);
}
