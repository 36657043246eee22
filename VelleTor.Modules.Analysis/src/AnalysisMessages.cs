/*
 * Holds the ANL identifier catalog, grouped by numeric range, plus helpers that turn a persisted
 * Finding into LocalizedMessage values for the current language. Text keys on the finding code,
 * Advice on the ANL-3xxx code derived by AdviceOf, and Category on the category code; Text and
 * Advice pass exactly four placeholder arguments. The ANL-3xxx advice codes have no constants of
 * their own. FindingCodes lists every ANL-2xxx constant and CategoryCodes every ANL-4xxx constant,
 * so a new finding or category constant must be added to the matching list too. Localized strings
 * come from the embedded resource set named in Resources.
 */
using System.Resources;
using VelleTor.Core.Localization;

namespace VelleTor.Modules.Analysis;

/// <summary>Stable Analysis diagnostic, finding and mail-token identifiers.</summary>
public static class AnalysisMessages
{
    /// <summary>
    /// Shared leading segment of every identifier below.
    /// </summary>
    public const string Prefix = "ANL";

    // 1000-1999: configuration and validation.
    public const string ConnectionSettingInvalid = "ANL-1001";
    public const string ScheduleInvalid = "ANL-1002";

    // 2000-2999: monitoring findings and placeholders.
    public const string ServerUnsupported = "ANL-2001";
    public const string Server2017 = "ANL-2002";
    public const string MemoryUnlimited = "ANL-2003";
    /// <summary>
    /// Numbers within the 20xx block advance in groups of ten, e.g. 2020-2026 and 2030-2031,
    /// leaving room between groups.
    /// </summary>
    public const string DatabaseNotOnline = "ANL-2010";
    public const string NeverFullBackup = "ANL-2020";
    public const string FullBackupOld = "ANL-2021";
    public const string FullBackupOldWithDiff = "ANL-2022";
    public const string NeverLogBackup = "ANL-2023";
    public const string LogBackupOld = "ANL-2024";
    public const string BackupWithoutChecksum = "ANL-2025";
    public const string BackupOnDataDisk = "ANL-2026";
    public const string IntegrityNever = "ANL-2030";
    public const string IntegrityOld = "ANL-2031";
    public const string PageVerifyNotChecksum = "ANL-2040";
    public const string AutoShrinkOn = "ANL-2041";
    public const string AutoCloseOn = "ANL-2042";
    public const string LogLargerThanData = "ANL-2050";
    public const string ExpressLimit = "ANL-2060";
    public const string PercentGrowth = "ANL-2070";
    public const string SmallGrowth = "ANL-2071";
    public const string DiskLow = "ANL-2080";
    public const string IndexFragmentation = "ANL-2090";
    /// <summary>
    /// Codes in the ANL-29xx block get no placeholders in the cloud JSON, because
    /// HealthScanCloudJson.SafeParameters returns an empty list for any code starting with ANL-29.
    /// </summary>
    public const string CheckMemoryFailed = "ANL-2901";
    public const string CheckBackupHistoryFailed = "ANL-2902";
    public const string CheckLogSpaceFailed = "ANL-2903";
    public const string CheckDiskFailed = "ANL-2904";
    public const string CheckFragmentationFailed = "ANL-2905";
    public const string CheckSlowQueriesFailed = "ANL-2906";

    // 4000-4999: evidence categories.
    public const string CategoryServer = "ANL-4001";
    public const string CategoryAccess = "ANL-4002";
    public const string CategoryBackup = "ANL-4003";
    public const string CategoryIntegrity = "ANL-4004";
    public const string CategorySettings = "ANL-4005";
    public const string CategoryLog = "ANL-4006";
    public const string CategoryCapacity = "ANL-4007";
    public const string CategoryFiles = "ANL-4008";
    public const string CategoryDisk = "ANL-4009";
    public const string CategoryPerformance = "ANL-4010";
    public const string CategoryCheck = "ANL-4011";

    // 5000-5999: monitoring operations and result storage.
    public const string ScanCompleted = "ANL-5001";
    public const string ConnectionFailed = "ANL-5010";
    public const string ScanSqlError = "ANL-5011";
    public const string ScanTimeout = "ANL-5012";
    public const string ResultNotSaved = "ANL-5013";
    public const string LogScanStart = "ANL-5101";
    public const string LogServer = "ANL-5102";
    public const string LogFragmentationOff = "ANL-5103";
    public const string LogExcluded = "ANL-5104";
    public const string LogSaved = "ANL-5105";

    // 6000-6999: health mail tokens.
    public const string MailSubject = "ANL-6001";
    public const string MailIntro = "ANL-6002";
    public const string MailLineDatabase = "ANL-6003";
    public const string MailLine = "ANL-6004";

    /// <summary>Maps an ANL-2xxx finding code to its ANL-3xxx advice code.</summary>
    public static string AdviceOf(string findingCode)
    {
        // Null, empty or whitespace codes throw, with ArgumentNullException for null and
        // ArgumentException otherwise.
        ArgumentException.ThrowIfNullOrWhiteSpace(findingCode);
        // Only the fifth character changes: "ANL-2021" becomes "ANL-3" + "021" = "ANL-3021", and
        // "ANL-2901" becomes "ANL-3901". A code not starting with "ANL-2", such as "ANL-4001", is
        // returned unchanged, so Advice then resolves that code itself.
        return findingCode.StartsWith("ANL-2", StringComparison.Ordinal) ? string.Concat("ANL-3".AsSpan(), findingCode.AsSpan(5)) : findingCode;
    }

    /// <summary>Resolves a persisted finding's code and placeholders for the current language.</summary>
    public static LocalizedMessage Text(Finding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        // Uses the same four-argument array as Advice, so the finding text and its advice text can
        // reference the same placeholder positions.
        return new LocalizedMessage(finding.Code, Args(finding));
    }

    /// <summary>Resolves the advice for a persisted finding for the current language.</summary>
    public static LocalizedMessage Advice(Finding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        return new LocalizedMessage(AdviceOf(finding.Code), Args(finding));
    }

    /// <summary>Placeholders are always exactly four entries in the stable order.</summary>
    private static string[] Args(Finding finding)
    {
        string[] args = new string[4];
        // Copies up to four parameters by position and fills the rest with empty strings: ["C:",
        // "12"] gives ["C:", "12", "", ""], null parameters give four empty strings, and a fifth
        // parameter is ignored.
        for (int i = 0; i < args.Length; i++) args[i] = i < (finding.Parameters?.Count ?? 0) ? finding.Parameters![i] : string.Empty;
        return args;
    }

    /// <summary>Resolves a category badge for the current language.</summary>
    public static LocalizedMessage Category(Finding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        // Category badges take no placeholders.
        return new LocalizedMessage(finding.Category);
    }

    /// <summary>Compiled Analysis strings; localized output only.</summary>
    public static readonly ResourceManager Resources = new("VelleTor.Modules.Analysis.Resources.AnalysisMessages", typeof(AnalysisMessages).Assembly);

    /// <summary>All finding codes for catalog completeness tests.</summary>
    public static IReadOnlyList<string> FindingCodes { get; } = [
        ServerUnsupported, Server2017, MemoryUnlimited, DatabaseNotOnline, NeverFullBackup,
        FullBackupOld, FullBackupOldWithDiff, NeverLogBackup, LogBackupOld, BackupWithoutChecksum,
        BackupOnDataDisk, IntegrityNever, IntegrityOld, PageVerifyNotChecksum, AutoShrinkOn,
        AutoCloseOn, LogLargerThanData, ExpressLimit, PercentGrowth, SmallGrowth,
        DiskLow, IndexFragmentation, CheckMemoryFailed, CheckBackupHistoryFailed, CheckLogSpaceFailed,
        CheckDiskFailed, CheckFragmentationFailed, CheckSlowQueriesFailed
    ];

    /// <summary>All evidence categories for catalog completeness tests.</summary>
    public static IReadOnlyList<string> CategoryCodes { get; } = [
        CategoryServer, CategoryAccess, CategoryBackup, CategoryIntegrity, CategorySettings,
        CategoryLog, CategoryCapacity, CategoryFiles, CategoryDisk, CategoryPerformance, CategoryCheck
    ];
}
