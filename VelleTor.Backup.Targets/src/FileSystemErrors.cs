/*
 * Turns exceptions from file and network-share operations into a TargetException that carries a
 * catalogue message and a transient flag, so a failure worth retrying can be told apart from a
 * permanent one. Map passes an existing TargetException through unchanged and sorts every other
 * exception by its type. For an IOException, Win32Code pulls an error code out of its HResult, and
 * MapWin32 chooses the message from that code. Every result built here carries the same diagnostic
 * detail, made from the target id, the location and the described exception.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

internal static class FileSystemErrors
{
    /// <summary>
    /// Win32 system error codes, compared with the value that Win32Code returns; MapWin32 groups
    /// several of them under one catalogue message.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorPathNotFound = 3;
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorRemNotList = 51;
    private const int ErrorBadNetPath = 53;
    private const int ErrorUnexpNetErr = 59;
    private const int ErrorNetNameDeleted = 64;
    private const int ErrorBadNetName = 67;
    private const int ErrorDiskFull = 112;
    private const int ErrorSemTimeout = 121;
    private const int ErrorLogonFailure = 1326;
    private const int ErrorAccountRestriction = 1327;
    private const int ErrorPasswordExpired = 1330;
    private const int ErrorAccountDisabled = 1331;
    private const int ErrorLogonTypeNotGranted = 1385;
    private const int ErrorAccountLockedOut = 1909;
    private const int ErrorSessionCredentialConflict = 1219;
    private const int ErrorNetworkUnreachable = 1231;
    private const int ErrorHostUnreachable = 1232;
    private const int ErrorConnectionAborted = 1236;
    private const int ErrorNoLogonServers = 1311;
    private const int ErrorPasswordMustChange = 1907;

    public static TargetException Map(Exception exception, string targetId, string location, string account)
    {
        // Returning the exception as it is keeps its own message and transient flag, instead of
        // replacing them with the generic fallback below.
        if (exception is TargetException own)
        {
            return own;
        }

        // Only this detail string keeps the raw exception text; the user messages get only ids,
        // the location, the account or a type name.
        var detail = $"Target '{targetId}' ({location}): {TargetException.Describe(exception)}";
        switch (exception)
        {
            case UnauthorizedAccessException:
                return new TargetException(new LocalizedMessage("TGT-2003", [targetId, location, account]), detail, isTransient: false);
            // DirectoryNotFoundException and DriveNotFoundException both derive from IOException,
            // so they must be matched before the IOException case, or they would go down the
            // HResult path instead.
            case DirectoryNotFoundException or DriveNotFoundException:
                return new TargetException(new LocalizedMessage("TGT-2001", [targetId, location]), detail, isTransient: false);
            case IOException io:
                return MapWin32(Win32Code(io.HResult), targetId, location, account, detail);
            case TimeoutException:
                // TimeoutException is the only case matched by type that is marked transient.
                return new TargetException(new LocalizedMessage("TGT-2002", [targetId, location]), detail, isTransient: true);
            default:
                // Any other exception type counts as permanent, and only its type name reaches the
                // user message.
                return new TargetException(new LocalizedMessage("TGT-2017", [targetId, exception.GetType().Name]), detail, isTransient: false);
        }
    }

    /// <summary>
    /// Credential errors and full disks are permanent, while network faults, timeouts and sharing
    /// or lock conflicts are transient. An unknown code falls back to a transient result, unlike
    /// the permanent default in Map.
    /// </summary>
    public static TargetException MapWin32(int code, string targetId, string location, string account, string detail)
    {
        return code switch
        {
            ErrorAccessDenied => new TargetException(new LocalizedMessage("TGT-2003", [targetId, location, account]), detail, false),
            ErrorHandleDiskFull or ErrorDiskFull => new TargetException(new LocalizedMessage("TGT-2005", [targetId, location]), detail, false),
            ErrorSessionCredentialConflict or ErrorLogonFailure or ErrorAccountRestriction
                or ErrorPasswordExpired or ErrorAccountDisabled or ErrorLogonTypeNotGranted
                or ErrorPasswordMustChange or ErrorAccountLockedOut => new TargetException(new LocalizedMessage("TGT-2004", [targetId, location]), detail, false),
            ErrorPathNotFound or ErrorBadNetName => new TargetException(new LocalizedMessage("TGT-2001", [targetId, location]), detail, false),
            ErrorRemNotList or ErrorBadNetPath or ErrorUnexpNetErr or ErrorNetNameDeleted
                or ErrorSemTimeout or ErrorNetworkUnreachable or ErrorHostUnreachable
                or ErrorConnectionAborted or ErrorNoLogonServers => new TargetException(new LocalizedMessage("TGT-2002", [targetId, location]), detail, true),
            ErrorSharingViolation or ErrorLockViolation => new TargetException(new LocalizedMessage("TGT-2016", [targetId, location]), detail, true),
            _ => new TargetException(new LocalizedMessage("TGT-2017", [targetId, "IOException"]), detail, true),
        };
    }

    /// <summary>
    /// An HRESULT whose upper 16 bits are 0x8007 wraps a Win32 error in its lower 16 bits. For
    /// example, 0x80070020 masks to 0x20, which is 32, the sharing violation. Any other value is
    /// returned unchanged, so a bare Win32 code also passes through.
    /// </summary>
    internal static int Win32Code(int hresult) => (hresult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? hresult & 0xFFFF : hresult;
}
