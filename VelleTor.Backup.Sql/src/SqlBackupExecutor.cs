using VelleTor.Core;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Request for one native SQL Server backup.
/// </summary>
/// <param name="DatabaseName">User database to back up.</param>
/// <param name="Kind">Full, differential or log.</param>
/// <param name="ServerSidePath">
/// Fully qualified <c>.bak</c>/<c>.trn</c> path, written from the SQL Server process.
/// </param>
/// <param name="RunId">Identifier of the run.</param>
/// <param name="UseCompression">Whether the backup should be compressed.</param>
/// <param name="CopyOnly">
/// Copy-only full backups do not reset the differential base.
/// </param>
public sealed record BackupRequest(
    string DatabaseName,
    BackupKind Kind,
    string ServerSidePath,
    Guid RunId,
    bool UseCompression,
    bool CopyOnly = false);

/// <summary>Outcome of executing one native backup.</summary>
/// <param name="BackupSet">Post-backup metadata for the produced set.</param>
/// <param name="CompressionUsed">Whether the effective compression setting was on.</param>
/// <param name="Notes">Diagnostics surfaced to the operation log.</param>
public sealed record BackupRunResult(
    BackupSetInfo BackupSet,
    bool CompressionUsed,
    IReadOnlyList<LocalizedMessage> Notes);
