/*
 * Holds the keys of every command line message and the ResourceManager that finds their localized
 * texts. CliApp registers Resources with its MessageCatalog under the prefix "CLI" and sets
 * CurrentUICulture to the chosen culture. It then asks the session for texts by these keys, such
 * as HelpRoot for the root command or UsageHint after parse errors. Each key is "CLI-" plus four
 * digits, and the leading digits sort them into help texts (0xxx), fixed notes (10xx) and texts
 * shown while commands run (20xx and up). Keys are matched as whole strings, so the order of
 * declaration and gaps in the numbering carry no meaning.
 */
using System.Resources;

namespace VelleTor.Cli;

/// <summary>
/// Prefix <c>CLI</c> for command line texts; the messages live in
/// <c>Resources/CliMessages.{culture}.resx</c>.
/// </summary>
internal static class CliCodes
{
    /// <summary>
    /// Equals the start of every key below and the prefix CliApp uses when it registers Resources.
    /// CliApp writes that prefix as its own literal, so a change here must be repeated there.
    /// </summary>
    public const string Prefix = "CLI";

    /// <summary>
    /// The base name "VelleTor.Cli.Resources.CliMessages" is searched in this assembly, so the
    /// embedded resx files must keep that name and namespace. The ResourceManager picks the
    /// culture-specific file from CultureInfo.CurrentUICulture, which is why RunAsync switches that
    /// culture before building the command tree and restores it in its finally block.
    /// </summary>
    public static readonly ResourceManager Resources = new(
        "VelleTor.Cli.Resources.CliMessages",
        typeof(CliCodes).Assembly);

    // ---------------------------------------------------------------------
    // Help texts (CLI-0xxx)
    // ---------------------------------------------------------------------

    public const string HelpRoot = "CLI-0001";
    /// <summary>
    /// Descriptions of the global --root and --lang options. GlobalOptions reads them only when it
    /// has a session, so the pre-parse that runs before the culture is known builds both options
    /// without descriptions.
    /// </summary>
    public const string HelpRootOption = "CLI-0002";
    public const string HelpLangOption = "CLI-0003";

    /// <summary>
    /// Help for the decrypt command and its options, numbered from 0010 upward; each command family
    /// below takes its own block of ten in the 0xxx range, such as 0020 for log and 0040 for run.
    /// </summary>
    public const string HelpDecrypt = "CLI-0010";
    public const string HelpDecryptFile = "CLI-0011";
    public const string HelpDecryptKey = "CLI-0012";
    public const string HelpDecryptOut = "CLI-0013";
    public const string HelpOverwrite = "CLI-0014";
    public const string HelpVerifyOnly = "CLI-0015";

    public const string HelpLog = "CLI-0020";
    public const string HelpLogLast = "CLI-0021";
    public const string HelpLogModule = "CLI-0022";
    public const string HelpLogFailed = "CLI-0023";

    public const string HelpStatus = "CLI-0030";

    public const string HelpRun = "CLI-0040";
    public const string HelpRunModule = "CLI-0041";
    public const string HelpRunJob = "CLI-0042";
    public const string HelpRunParam = "CLI-0043";
    public const string HelpRunLocal = "CLI-0044";

    public const string HelpBackup = "CLI-0050";
    public const string HelpBackupNow = "CLI-0051";
    public const string HelpBackupDb = "CLI-0052";
    public const string HelpBackupJob = "CLI-0053";

    public const string HelpNotify = "CLI-0060";
    public const string HelpNotifyTest = "CLI-0061";

    public const string HelpLicense = "CLI-0070";
    public const string HelpLicenseShow = "CLI-0071";
    public const string HelpLicenseActivate = "CLI-0072";
    public const string HelpLicenseKey = "CLI-0073";

    // ---------------------------------------------------------------------
    // Fixed notes (CLI-10xx)
    // ---------------------------------------------------------------------

    public const string UsageHint = "CLI-1001";
    /// <summary>
    /// Fixed notes continue from UsageHint (1001), which RunAsync prints after listing parse errors
    /// before it returns the usage exit code.
    /// </summary>
    public const string FileNotFound = "CLI-1002";
    public const string NoKeyAvailable = "CLI-1003";
    public const string InvalidParameter = "CLI-1004";
    public const string ServiceDidNotPickUp = "CLI-1005";
    public const string UnknownJob = "CLI-1006";
    public const string LocalWhileServiceRunning = "CLI-1007";
    public const string NotificationsNotConfigured = "CLI-1008";
    /// <summary>
    /// After UnexpectedError (1010) the keys skip numbers and are not in numeric order:
    /// AccessDenied (1020) is declared after JobRequired (1021). A new key can go anywhere, but its
    /// value must not repeat an existing one, or both constants would resolve to the same text.
    /// </summary>
    public const string UnexpectedError = "CLI-1010";
    public const string ConfigProblems = "CLI-1013";
    public const string StoppedWaiting = "CLI-1014";
    public const string Cancelled = "CLI-1018";
    public const string JobRequired = "CLI-1021";

    /// <summary>Access was denied.</summary>
    public const string AccessDenied = "CLI-1020";

    // ---------------------------------------------------------------------
    // Texts in the program flow (CLI-20xx+)
    // ---------------------------------------------------------------------

    public const string LabelDatabase = "CLI-2001";
    public const string LabelBackupType = "CLI-2002";
    public const string LabelServer = "CLI-2003";
    public const string LabelCreated = "CLI-2004";
    public const string LabelKeyId = "CLI-2005";
    public const string LabelOriginalFile = "CLI-2006";

    public const string ProgressDecrypting = "CLI-2010";
    public const string ProgressVerifying = "CLI-2011";
    public const string DecryptDone = "CLI-2012";
    public const string Sha256Line = "CLI-2013";
    public const string VerifyDone = "CLI-2014";
    public const string PromptRecoveryKey = "CLI-2015";
    public const string StoredKeyDoesNotMatch = "CLI-2016";

    public const string ColumnTime = "CLI-2020";
    public const string ColumnJob = "CLI-2021";
    public const string ColumnSubject = "CLI-2022";
    public const string ColumnStatus = "CLI-2023";
    public const string ColumnSize = "CLI-2024";
    public const string ColumnDescription = "CLI-2025";
    public const string NoResults = "CLI-2026";
    /// <summary>
    /// ColumnNextRun (2027) follows NoResults (2026), so the column headers are not one contiguous
    /// run of numbers.
    /// </summary>
    public const string ColumnNextRun = "CLI-2027";

    public const string StatusService = "CLI-2030";
    public const string ServiceRunning = "CLI-2031";
    public const string ServiceStopped = "CLI-2032";
    public const string ServiceNotInstalled = "CLI-2033";
    public const string ServicePending = "CLI-2034";
    public const string StatusConfiguration = "CLI-2035";
    public const string ConfigValid = "CLI-2036";
    public const string ConfigMissing = "CLI-2037";
    public const string StatusNextRuns = "CLI-2038";
    public const string StatusLastResults = "CLI-2039";
    public const string PendingMails = "CLI-2040";
    public const string Never = "CLI-2041";
    public const string ServiceUnknown = "CLI-2042";

    public const string WaitingForService = "CLI-2050";
    public const string RunningJob = "CLI-2051";
    public const string JobFinished = "CLI-2052";
    public const string JobNoResults = "CLI-2053";

    public const string SendingTestMail = "CLI-2060";
    public const string TestMailSent = "CLI-2061";

    public const string LicensePlan = "CLI-2070";
    public const string LicenseModules = "CLI-2071";
    public const string LicenseExpires = "CLI-2072";
    public const string LicenseSource = "CLI-2073";
    public const string LicenseVerified = "CLI-2074";
    public const string LicenseActivated = "CLI-2075";
    public const string LicenseSourceNone = "CLI-2076";
    public const string LicenseSourceKey = "CLI-2077";
    public const string LicenseSourceCloud = "CLI-2078";
    public const string LicenseStatusFree = "CLI-2079";
    public const string LicenseStatusActive = "CLI-2080";
    public const string LicenseStatusInvalid = "CLI-2081";

    // ---------------------------------------------------------------------
    // Cloud (CLI-008x, CLI-1030, CLI-2090 to CLI-2109)
    // ---------------------------------------------------------------------

    public const string HelpCloud = "CLI-0080";
    public const string HelpCloudPair = "CLI-0081";
    public const string HelpCloudCode = "CLI-0082";
    public const string HelpCloudStatus = "CLI-0083";
    public const string HelpCloudUnpair = "CLI-0084";
    public const string HelpCloudSendData = "CLI-0085";
    public const string HelpCloudSendDataState = "CLI-0086";

    /// <summary>
    /// InvalidOnOff lies in the fixed-note range (1030) although it is grouped with the cloud
    /// texts, as the section heading lists.
    /// </summary>
    public const string InvalidOnOff = "CLI-1030";

    public const string CloudPaired = "CLI-2090";
    public const string CloudUnpaired = "CLI-2091";
    public const string CloudAddress = "CLI-2092";
    public const string CloudOff = "CLI-2093";
    public const string CloudPairedAs = "CLI-2094";
    public const string CloudNotPaired = "CLI-2095";
    public const string CloudLastContact = "CLI-2096";
    public const string CloudLastProblem = "CLI-2097";
    public const string CloudSendData = "CLI-2098";
    public const string CloudOn = "CLI-2099";
    public const string CloudOffWord = "CLI-2100";
    public const string CloudQueue = "CLI-2101";
    public const string CloudPlan = "CLI-2102";
    public const string SendDataOn = "CLI-2103";
    public const string SendDataOff = "CLI-2104";
    public const string LicenseCloudLinked = "CLI-2105";
    public const string LicenseCloudUnreachable = "CLI-2106";
    public const string CloudNeedsPairing = "CLI-2107";
    public const string SendDataNotPaired = "CLI-2108";
    /// <summary>
    /// CloudNever (2109) closes the 2090–2109 span named in the cloud heading; the next
    /// program-flow number, 2110, is used by the destination texts below.
    /// </summary>
    public const string CloudNever = "CLI-2109";

    // ---------------------------------------------------------------------
    // Destinations
    // ---------------------------------------------------------------------

    public const string HelpTarget = "CLI-0090";
    public const string HelpTargetTest = "CLI-0091";
    public const string HelpTargetId = "CLI-0092";
    /// <summary>
    /// Destination keys continue each range where earlier sections stopped: help at 0090–0092,
    /// notes at 1040–1041 and program-flow texts from 2110.
    /// </summary>
    public const string NoTargets = "CLI-1040";
    public const string TargetUnknown = "CLI-1041";
    public const string TargetTesting = "CLI-2110";
    public const string TargetTestOk = "CLI-2111";
    public const string TargetTestFailed = "CLI-2112";
    public const string TargetSignInNote = "CLI-2113";

    // ---------------------------------------------------------------------
    // Job cancellation and teardown
    // ---------------------------------------------------------------------

    public const string HelpCancel = "CLI-0093";
    public const string HelpCancelJob = "CLI-0094";
    /// <summary>
    /// CancelNotPickedUp (1042) follows TargetUnknown (1041), and the cancel progress texts follow
    /// TargetSignInNote (2113) with 2114 and 2115.
    /// </summary>
    public const string CancelNotPickedUp = "CLI-1042";
    public const string CancelWaiting = "CLI-2114";
    public const string CancelDone = "CLI-2115";

    /// <summary>
    /// HelpLicenseDeactivate (0074) and HelpYes (0075) continue the license help block 0070–0073
    /// even though they are declared here, away from that group.
    /// </summary>
    public const string HelpLicenseDeactivate = "CLI-0074";
    public const string HelpYes = "CLI-0075";

    /// <summary>
    /// Reset help takes 0095–0097, right after the cancel help (0093–0094), which itself follows
    /// the destination help ending at 0092.
    /// </summary>
    public const string HelpReset = "CLI-0095";
    public const string HelpResetAll = "CLI-0096";
    public const string HelpResetEncryptionKey = "CLI-0097";
    /// <summary>
    /// ResetServiceRunning (1043) is the highest fixed-note number, following CancelNotPickedUp
    /// (1042).
    /// </summary>
    public const string ResetServiceRunning = "CLI-1043";

    /// <summary>
    /// Deactivation texts use 2116–2124 and the reset texts that follow use 2125–2144, so the two
    /// flows share one unbroken program-flow span.
    /// </summary>
    public const string DeactivateIntro = "CLI-2116";
    public const string DeactivateReleaseStep = "CLI-2117";
    public const string DeactivateLocalStep = "CLI-2118";
    public const string DeactivateCloudStays = "CLI-2119";
    public const string ConfirmWithYes = "CLI-2120";
    public const string LicenseReleased = "CLI-2121";
    public const string LicenseReleaseUnreachable = "CLI-2122";
    public const string LicenseReleaseRefused = "CLI-2123";
    public const string LicenseDeactivated = "CLI-2124";

    public const string ResetWillDelete = "CLI-2125";
    public const string ResetWillKeep = "CLI-2126";
    public const string ResetItemConfiguration = "CLI-2127";
    public const string ResetItemCloudConnection = "CLI-2128";
    public const string ResetItemCloudQueue = "CLI-2129";
    public const string ResetItemLicense = "CLI-2130";
    public const string ResetItemSecrets = "CLI-2131";
    public const string ResetItemEncryptionKey = "CLI-2132";
    public const string ResetItemResults = "CLI-2133";
    public const string ResetItemLogs = "CLI-2134";
    public const string ResetItemBackups = "CLI-2135";
    public const string ResetItemOtherFiles = "CLI-2136";
    public const string ResetReleaseStep = "CLI-2137";
    public const string ResetEncryptionKeyWarning = "CLI-2138";
    public const string ResetNothingToDelete = "CLI-2139";
    public const string ResetDeleted = "CLI-2140";
    public const string ResetKept = "CLI-2141";
    public const string ResetDone = "CLI-2142";
    public const string ResetSecretsUnreadable = "CLI-2143";
    /// <summary>
    /// ResetUnpairFailed (2144) ends the reset texts; the cloud company key declared after it takes
    /// 2145, the highest number in the class.
    /// </summary>
    public const string ResetUnpairFailed = "CLI-2144";

    /// <summary>CLI-2145: connection to the cloud – shows the company.</summary>
    public const string CloudConnectedCompany = "CLI-2145";
}
