/*
 * Holds the stable message codes that target code attaches to LocalizedMessage, plus the resource
 * manager for their localized texts. Codes are grouped by number: 0xxx for successful outcomes,
 * 1xxx for configuration errors that TargetOptionsValidator reports, 2xxx for operation failures
 * (among them the probe mismatch from TargetFiles.ProbeAsync), and 3xxx for warnings such as the
 * one from TargetOptionsValidator.Warnings.
 */
using System.Resources;

namespace VelleTor.Backup.Targets;

/// <summary>Localized message keys for target operations.</summary>
public static class TargetsMessages
{
    /// <summary>
    /// Codes in this group report successful operations. TestSucceeded is the healthy result of
    /// TargetFiles.ProbeAsync, which writes the literal "TGT-0002", so a change here must also be
    /// made there.
    /// </summary>
    public const string UploadSucceeded = "TGT-0001";
    public const string TestSucceeded = "TGT-0002";
    public const string RetentionDeleted = "TGT-0003";
    public const string SignInPageSucceeded = "TGT-0010";
    public const string SignInPageFailed = "TGT-0011";

    /// <summary>
    /// Each code from here through DriveSignInMissing is added by TargetOptionsValidator, most with
    /// the target id as the first argument. IdMissing gets a 1-based list position instead, and
    /// NoTargetEnabled takes no argument.
    /// </summary>
    public const string IdMissing = "TGT-1001";
    public const string IdDuplicate = "TGT-1002";
    public const string TypeUnsupported = "TGT-1003";
    public const string PathMissing = "TGT-1004";
    public const string LocalPathInvalid = "TGT-1005";
    public const string UncPathInvalid = "TGT-1006";
    public const string UncCredentialsIncomplete = "TGT-1007";
    public const string BucketInvalid = "TGT-1008";
    public const string EndpointInvalid = "TGT-1009";
    public const string S3KeysMissing = "TGT-1010";
    public const string RegionMissing = "TGT-1011";
    /// <summary>
    /// PartSizeInvalid carries the id and the inclusive bounds from TargetOptions, formatted as
    /// invariant-culture numbers.
    /// </summary>
    public const string PartSizeInvalid = "TGT-1013";
    public const string PrefixInvalid = "TGT-1014";
    public const string IdInvalid = "TGT-1015";
    public const string NoTargetEnabled = "TGT-1016";
    public const string HostInvalid = "TGT-1017";
    public const string PortInvalid = "TGT-1018";
    public const string RemoteFolderInvalid = "TGT-1019";
    public const string RemoteCredentialsMissing = "TGT-1020";
    public const string TlsModeInvalid = "TGT-1021";
    public const string ThumbprintInvalid = "TGT-1022";
    public const string HostKeyMissing = "TGT-1023";
    public const string HostKeyInvalid = "TGT-1024";
    public const string PrivateKeyPathInvalid = "TGT-1025";
    public const string DriveFolderInvalid = "TGT-1026";
    public const string DriveSignInMissing = "TGT-1027";

    public const string PathNotFound = "TGT-2001";
    public const string NetworkUnreachable = "TGT-2002";
    public const string AccessDenied = "TGT-2003";
    public const string LogonFailure = "TGT-2004";
    public const string DiskFull = "TGT-2005";
    public const string SizeMismatch = "TGT-2006";
    public const string ManifestCorrupt = "TGT-2007";
    public const string ManifestTooNew = "TGT-2008";
    public const string S3InvalidCredentials = "TGT-2009";
    public const string S3BucketNotFound = "TGT-2010";
    public const string S3AccessDenied = "TGT-2011";
    public const string S3Unreachable = "TGT-2012";
    public const string ClockSkew = "TGT-2013";
    public const string S3Error = "TGT-2014";
    public const string S3Unavailable = "TGT-2015";
    public const string FileLocked = "TGT-2016";
    public const string Unexpected = "TGT-2017";
    public const string RetentionDeleteFailed = "TGT-2018";
    /// <summary>
    /// ProbeMismatch is also written literally in TargetFiles.ProbeAsync, with the target id and
    /// location as arguments.
    /// </summary>
    public const string ProbeMismatch = "TGT-2019";
    public const string ConfigInvalid = "TGT-2020";
    public const string RemoteLoginFailed = "TGT-2021";
    public const string RemoteUnreachable = "TGT-2022";
    public const string RemoteAccessDenied = "TGT-2023";
    public const string TlsCertificateUntrusted = "TGT-2024";
    public const string TlsFailed = "TGT-2025";
    public const string HostKeyMismatch = "TGT-2026";
    public const string PrivateKeyUnusable = "TGT-2027";
    public const string RemoteProtocolError = "TGT-2028";
    public const string DriveNotConfigured = "TGT-2030";
    public const string DriveSignInRequired = "TGT-2031";
    public const string DriveSignInDenied = "TGT-2032";
    public const string DriveQuotaFull = "TGT-2033";
    public const string DriveFileNotFound = "TGT-2034";
    public const string DriveNetwork = "TGT-2035";
    public const string DriveSignInTimeout = "TGT-2036";
    public const string DriveError = "TGT-2037";
    public const string DriveUnavailable = "TGT-2038";
    /// <summary>
    /// PlainFtpWarning is the only warning code. It is produced by TargetOptionsValidator.Warnings,
    /// never by Validate.
    /// </summary>
    public const string PlainFtpWarning = "TGT-3001";
    /// <summary>
    /// Prefix equals the leading letters shared by every code in this class.
    /// </summary>
    public const string Prefix = "TGT";

    /// <summary>Resource manager for localized target texts.</summary>
    public static readonly ResourceManager Resources = new(
        "VelleTor.Backup.Targets.Resources.TargetsMessages",
        typeof(TargetsMessages).Assembly);
}
