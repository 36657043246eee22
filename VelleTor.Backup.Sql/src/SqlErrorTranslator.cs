/*
 * Turns SQL Server failures into an SdlException that carries a catalog message ID with its
 * arguments, a redacted technical detail line and the original exception as the inner one. The
 * public Translate first turns a cancelled token into OperationCanceledException, then copies the
 * driver's errors into SqlErrorRecord values and hands them to the record-based Translate. That
 * overload asks MapSpecific about each record in order, and the first non-null answer wins. Only
 * if no record maps does MapGeneric pick a per-operation fallback. Device errors are refined by
 * the OS error number parsed from the message text and by whether the path is UNC.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using VelleTor.Core;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Sql;

/// <summary>
/// SQL Server error → user-facing <see cref="SdlException" />. Each error number maps to a catalog message ID with its arguments;
/// the original exception is preserved as the inner one.
/// </summary>
public static partial class SqlErrorTranslator
{
    /// <summary>
    /// The return type is Exception rather than SdlException because a cancelled token yields
    /// OperationCanceledException instead of a translated error.
    /// </summary>
    public static Exception Translate(SqlException exception, SqlErrorContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(context);

        // A cancelled command surfaces from the driver as an SqlException; checking the token covers every such path with one rule.
        if (cancellationToken.IsCancellationRequested)
            return new OperationCanceledException("The SQL command was cancelled.", exception, cancellationToken);

        // Every SqlError in the collection is kept in its original order, so the later loop can
        // look past uninformative records such as 3013 to a sibling that names the cause.
        var records = new List<SqlErrorRecord>();
        foreach (SqlError e in exception.Errors)
            records.Add(new SqlErrorRecord(e.Number, e.Message));
        // If the driver supplies an empty Errors collection, the exception's own Number and
        // Message become the single record, so the record overload always receives at least one
        // entry from this path.
        if (records.Count == 0)
            records.Add(new SqlErrorRecord(exception.Number, exception.Message));
        return Translate(records, context, exception);
    }

    /// <summary>Path for errors already collected as records, e.g. from InfoMessage.</summary>
    internal static SdlException Translate(IReadOnlyList<SqlErrorRecord> errors, SqlErrorContext context, Exception? inner)
    {
        // The first record in list order that has a specific mapping decides. For example, a
        // backup that reports [3013, 3201 "Operating system error 5(...)"] to \\srv\share\db.bak
        // returns null for 3013, so 3201 is mapped through MapDeviceError and yields
        // BackupShareAccessDenied.
        LocalizedMessage? message = null;
        foreach (SqlErrorRecord error in errors)
        {
            message = MapSpecific(error, context);
            if (message is not null)
                break;
        }
        // MapGeneric reads errors[0] when it finds no other usable record, so this overload
        // requires a non-empty list.
        message ??= MapGeneric(errors, context);

        // All error numbers and messages are joined with " | " into a single detail line, for
        // example "SQL Server Backup on 'srv', database 'db' failed: 3201: ... | 3013: ...". The
        // database part is omitted when it is null. The whole string goes through
        // SecretRedactor.Redact before it is stored.
        string details = SecretRedactor.Redact(string.Create(CultureInfo.InvariantCulture,
            $"SQL Server {context.Operation} on '{context.Server}'{(context.Database is null ? "" : $", database '{context.Database}'")} failed: {string.Join(" | ", errors.Select(e => $"{e.Number}: {e.Message}"))}"));
        return new SdlException(message, details, inner);
    }

    /// <summary>Specific errors are decisive on their own, regardless of SQL text (3013 says nothing about the cause).</summary>
    private static LocalizedMessage? MapSpecific(SqlErrorRecord error, SqlErrorContext context)
    {
        string server = context.Server;
        // "?" stands in for a missing database or path so that the message arguments are never
        // null.
        string database = context.Database ?? "?";
        string path = context.Path ?? "?";
        bool verify = context.Operation == SqlOperation.Verify;
        bool restore = context.Operation == SqlOperation.Restore;

        switch (error.Number)
        {
            // Connection and security.
            case 18456 or 18452:
                return new LocalizedMessage(SqlMessages.LoginFailed, server, context.LoginName ?? "?");
            // All of these numbers, including -1, map to the same unreachable-server message with
            // only the server as its argument.
            case 2 or 53 or 10061 or 11001 or 11004 or 40 or 26 or 10060 or -1:
                return new LocalizedMessage(SqlMessages.ServerUnreachable, server);
            case -2:
                return new LocalizedMessage(SqlMessages.Timeout, server);
            case -2146893019:
                return new LocalizedMessage(SqlMessages.CertificateRejected, server);
            // Number 0 has no meaning of its own, so the message text decides. Certificate text
            // wins over the cancel/kill checks. Any other text returns null, which leaves the
            // choice to later records or to MapGeneric.
            case 0:
                if (error.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
                    return new LocalizedMessage(SqlMessages.CertificateRejected, server);
                if (error.Message.Contains("cancelled by user", StringComparison.OrdinalIgnoreCase)
                    || error.Message.Contains("kill state", StringComparison.OrdinalIgnoreCase))
                    return new LocalizedMessage(SqlMessages.StoppedOnServer, database);
                return null;
            case 4060:
                return new LocalizedMessage(SqlMessages.DatabaseNoAccess, database);
            case 911 or 927 or 942 or 943 or 945 or 952:
                return new LocalizedMessage(SqlMessages.DatabaseUnavailable, database);
            case 596:
                return new LocalizedMessage(SqlMessages.StoppedOnServer, database);

            // Permission errors name the backup path during verify. Otherwise they name the
            // database, or the server when no database is set, and carry the SQL error number.
            case 229 or 230 or 262 or 297 or 300 or 916 or 3110 or 15151 or 15247:
                return verify
                    ? new LocalizedMessage(SqlMessages.VerifyPermissionDenied, path)
                    : new LocalizedMessage(SqlMessages.PermissionDenied, context.Database ?? server, Number(error.Number));

            case 3023:
                return new LocalizedMessage(SqlMessages.ConcurrentBackup, database);
            case 3035:
                return new LocalizedMessage(SqlMessages.DifferentialWithoutBase, database);
            case 1844:
                return new LocalizedMessage(SqlMessages.CompressionNotSupported, database);
            case 4214:
                return new LocalizedMessage(SqlMessages.LogBackupWithoutFull, database);
            case 4208:
                return new LocalizedMessage(SqlMessages.LogBackupInSimpleRecovery, database);

            // A restore from a local path is reported as a missing file without looking at the OS
            // error. A UNC restore and every other operation go through the OS-error analysis in
            // MapDeviceError.
            case 3201:
                if (restore && !IsUnc(path))
                    return new LocalizedMessage(SqlMessages.RestoreFileNotFound, path);
                return MapDeviceError(OsErrorNumber(error.Message), path, database, error.Number);
            // Any OS error other than 112, or no OS error at all, falls back to a generic backup
            // failure carrying 3202.
            case 3202:
                // OS error 112 is "disk full".
                if (OsErrorNumber(error.Message) == 112)
                    return new LocalizedMessage(SqlMessages.BackupDeviceDiskFull, path);
                return new LocalizedMessage(SqlMessages.BackupFailed, database, Number(error.Number));

            // These numbers map only during restore. For other operations they return null and
            // leave the choice to the generic fallback.
            case 1807 or 3257:
                if (restore)
                    return new LocalizedMessage(SqlMessages.RestoreDiskFull, database);
                return null;

            case 3013:
                if (verify)
                    return new LocalizedMessage(SqlMessages.VerifyFailed, path);
                return null;
            // The same read errors become VerifyFailed during verify and RestoreBackupUnreadable
            // during restore, and are unmapped otherwise.
            case 3183 or 3189 or 3203 or 3241 or 3242 or 3243:
                if (verify)
                    return new LocalizedMessage(SqlMessages.VerifyFailed, path);
                if (restore)
                    return new LocalizedMessage(SqlMessages.RestoreBackupUnreadable, path);
                return null;

            case 3117 or 3136 or 3154 or 4305 or 4326 or 4330:
                if (restore)
                    return new LocalizedMessage(SqlMessages.RestoreChainBroken, path);
                return null;
        }
        return null;
    }

    /// <summary>Fallback per operation when the error has no specific mapping. 3013 and 3041 add nothing — the cause lives in a sibling message.</summary>
    private static LocalizedMessage MapGeneric(IReadOnlyList<SqlErrorRecord> errors, SqlErrorContext context)
    {
        // 3013 and 3041 are skipped when choosing the number to report. If every record is one of
        // them, FirstOrDefault returns default and the first record is used. For example, [3041,
        // 3013] reports 3041.
        SqlErrorRecord info = errors.FirstOrDefault(e => e.Number is not (3013 or 3041));
        if (info == default)
            info = errors[0];

        return context.Operation switch
        {
            SqlOperation.Backup => new LocalizedMessage(SqlMessages.BackupFailed, context.Database ?? "?", Number(info.Number)),
            SqlOperation.Restore => new LocalizedMessage(SqlMessages.RestoreFailed, context.Database ?? "?", Number(info.Number)),
            SqlOperation.CheckDb => new LocalizedMessage(SqlMessages.CheckDbFailed, context.Database ?? "?", Number(info.Number)),
            SqlOperation.DropTestDatabase => new LocalizedMessage(SqlMessages.TestDatabaseDropFailed, context.Database ?? "?", Number(info.Number)),
            SqlOperation.Connect when info.Number is 0 or 20 => new LocalizedMessage(SqlMessages.ServerUnreachable, context.Server),
            _ => new LocalizedMessage(SqlMessages.UnexpectedSqlError, Number(info.Number))
        };
    }

    /// <summary>
    /// Picks the device message from the OS error and the path shape. With no OS number it reports
    /// BackupFailed with the SQL number. 2/3 and 53/67 become "share not found" on UNC paths.
    /// Locally, 2/3 mean a missing folder, while 53/67 are reported as a raw OS error. 112 and 267
    /// ignore the path shape.
    /// </summary>
    private static LocalizedMessage MapDeviceError(int? osError, string path, string db, int sqlError)
    {
        // UNC paths get their own share-specific IDs.
        bool unc = IsUnc(path);
        switch (osError)
        {
            case null:
                return new LocalizedMessage(SqlMessages.BackupFailed, db, Number(sqlError));
            case 5:
                return unc
                    ? new LocalizedMessage(SqlMessages.BackupShareAccessDenied, path)
                    : new LocalizedMessage(SqlMessages.BackupDeviceAccessDenied, path);
            case 3 or 2:
                return unc
                    ? new LocalizedMessage(SqlMessages.BackupShareNotFound, path)
                    : new LocalizedMessage(SqlMessages.BackupDeviceFolderMissing, path);
            case 53 or 67:
                return unc
                    ? new LocalizedMessage(SqlMessages.BackupShareNotFound, path)
                    : new LocalizedMessage(SqlMessages.BackupDeviceOsError, path, Number(osError!.Value));
            case 112:
                return new LocalizedMessage(SqlMessages.BackupDeviceDiskFull, path);
            case 267:
                return new LocalizedMessage(SqlMessages.BackupDeviceFolderMissing, path);
            default:
                return new LocalizedMessage(SqlMessages.BackupDeviceOsError, path, Number(osError!.Value));
        }
    }

    /// <summary>
    /// Only a leading pair of backslashes counts as UNC, so the "?" placeholder is treated as a
    /// local path.
    /// </summary>
    private static bool IsUnc(string path) => path.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>Extract the OS error number from a message like "Operating system error 53(...)".</summary>
    internal static int? OsErrorNumber(string message)
    {
        Match match = OsErrorPattern().Match(message);
        return match.Success && int.TryParse(match.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : null;
    }

    /// <summary>
    /// The pattern accepts both "Operating system error 53(" and "failed: 53(", ignoring case. A
    /// number too large for int fails TryParse, and OsErrorNumber then returns null.
    /// </summary>
    [GeneratedRegex(@"(?:Operating system error|failed:)\s*(?<n>\d+)\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OsErrorPattern();

    /// <summary>Explicit invariant so no <c>ToString()</c> depends on the host culture.</summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    private const string Unknown = "?";
}
