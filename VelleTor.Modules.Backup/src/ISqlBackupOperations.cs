using VelleTor.Core.Localization;

namespace VelleTor.Modules.Backup;

/// <summary>
/// The SQL Server operations used for backups and restore tests.
/// </summary>
internal interface ISqlBackupOperations
{
    /// <summary>Probes the instance: version, edition and whether it is supported.</summary>
    Task<VelleTor.Backup.Sql.ServerInfo> ProbeAsync(CancellationToken cancellationToken);

    /// <summary>The account the SQL Server service runs under, or <c>null</c> when it cannot be found.</summary>
    Task<string?> GetServiceAccountAsync(CancellationToken cancellationToken);

    /// <summary>Turns the configured selection into the databases to back up.</summary>
    Task<VelleTor.Backup.Sql.DatabaseSelectionResult> SelectAsync(
        VelleTor.Backup.Sql.DatabaseSelection selection, CancellationToken cancellationToken);

    /// <summary>
    /// For the requested kind, decides which backup to take and why.
    /// </summary>
    Task<VelleTor.Backup.Sql.BackupChainDecision> InspectAsync(
        VelleTor.Backup.Sql.DatabaseInfo database, VelleTor.Backup.Sql.BackupKind requested,
        CancellationToken cancellationToken);

    /// <summary>The estimated size of a backup of the given kind.</summary>
    Task<long> EstimateAsync(
        string database, VelleTor.Backup.Sql.BackupKind kind, CancellationToken cancellationToken);

    /// <summary>
    /// Progress is reported as an int, unlike the packager, which reports bytes as a long.
    /// </summary>
    Task<VelleTor.Backup.Sql.BackupRunResult> BackupAsync(
        VelleTor.Backup.Sql.BackupRequest request, IProgress<int> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Verifies a backup file; the path is given as seen from the SQL Server side.
    /// </summary>
    Task VerifyAsync(string serverSidePath, string database, IProgress<int> progress, CancellationToken cancellationToken);

    /// <summary>Row counts of the database's user tables.</summary>
    Task<VelleTor.Backup.Sql.RowCountSnapshot> ReadRowCountsAsync(
        string database, CancellationToken cancellationToken);

    /// <summary>Test databases left over from earlier restore tests.</summary>
    Task<IReadOnlyList<string>> FindLeftoverTestDatabasesAsync(CancellationToken cancellationToken);

    /// <summary>Drops a test database; <c>true</c> when it was dropped.</summary>
    Task<bool> DropTestDatabaseAsync(string testDatabase, CancellationToken cancellationToken);

    /// <summary>
    /// Makes sure the instance grants the rights needed to restore databases.
    /// </summary>
    Task EnsureRestorePrivilegeAsync(CancellationToken cancellationToken);

    /// <summary>The list of files held in the backup.</summary>
    Task<IReadOnlyList<VelleTor.Backup.Sql.RestoreFileEntry>> ReadFileListAsync(
        string serverSidePath, CancellationToken cancellationToken);

    /// <summary>The instance's default data and log folders.</summary>
    Task<VelleTor.Backup.Sql.RestoreTargetFolders> GetTargetFoldersAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Checks free space on the target volumes. It compares the total size of the moves plus
    /// <paramref name="reserveBytes"/> with each volume's free space.
    /// </summary>
    Task<VelleTor.Backup.Sql.RestoreSpaceCheck> CheckSpaceAsync(
        IReadOnlyList<VelleTor.Backup.Sql.RestoreMove> moves, long reserveBytes, CancellationToken cancellationToken);

    /// <summary>
    /// Restores a backup as a test database.
    /// </summary>
    Task RestoreAsync(VelleTor.Backup.Sql.RestoreStep step, IProgress<int> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Runs a consistency check on the test database.
    /// </summary>
    Task<VelleTor.Backup.Sql.CheckDbResult> CheckDatabaseAsync(
        string testDatabase, CancellationToken cancellationToken);
}
