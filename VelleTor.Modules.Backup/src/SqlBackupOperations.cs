/*
 * Turns each backup-module request into a call on the SQL library while sharing two pieces of
 * state across calls: one restore runner made at construction, and the server info from the first
 * successful probe. Catalog selection and the estimate, backup and verify calls need that server
 * info, and probe on demand when ProbeAsync has not run yet. Probes for the service account, chain
 * inspection and row counts work from the factory alone.
 */
using VelleTor.Backup.Sql;

namespace VelleTor.Modules.Backup;

/// <summary>
/// <see cref="ISqlBackupOperations"/> over the SQL library: each operation is one call of
/// <see cref="ServerProbe"/>, <see cref="DatabaseCatalog"/>, <see cref="BackupChainInspector"/>,
/// <see cref="SqlBackupRunner"/>, <see cref="RowCountReader"/> or <see cref="SqlRestoreRunner"/>
/// on one connection factory. The server probed first is kept for the calls that need it.
/// </summary>
internal sealed class SqlBackupOperations(SqlConnectionFactory factory) : ISqlBackupOperations
{
    /// <summary>
    /// Reused by every restore-side call below; the other helpers are built fresh for each call.
    /// </summary>
    private readonly SqlRestoreRunner _restore = new(factory);
    /// <summary>
    /// Null until a probe passes EnsureSupported; read through ServerAsync.
    /// </summary>
    private ServerInfo? _server;

    /// <summary>Probes the instance and refuses an engine or version the tool does not support.</summary>
    public async Task<ServerInfo> ProbeAsync(CancellationToken cancellationToken)
    {
        var server = await new ServerProbe(factory).ProbeAsync(cancellationToken).ConfigureAwait(false);
        server.EnsureSupported();
        // Cached only after the support check, so an unsupported server is never kept, and the
        // next call that needs the server probes and throws again.
        _server = server;
        return server;
    }

    /// <summary>
    /// Needs neither a prior probe nor the cached server.
    /// </summary>
    public Task<string?> GetServiceAccountAsync(CancellationToken cancellationToken) =>
        new ServerProbe(factory).ReadServiceAccountAsync(cancellationToken);

    /// <summary>
    /// Selection needs the server info; if this is the instance's first call, it probes first, so
    /// an unsupported server fails here rather than in the catalog.
    /// </summary>
    public async Task<DatabaseSelectionResult> SelectAsync(DatabaseSelection selection, CancellationToken cancellationToken) =>
        await new DatabaseCatalog(factory).SelectAsync(selection, await ServerAsync(cancellationToken).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Works from the factory alone, without the server info.
    /// </summary>
    public Task<BackupChainDecision> InspectAsync(DatabaseInfo database, BackupKind requested, CancellationToken cancellationToken) =>
        new BackupChainInspector(factory).InspectAsync(database, requested, cancellationToken);

    /// <summary>
    /// For example, on a new instance, EstimateAsync then BackupAsync probe once, during the
    /// estimate, and each still gets its own runner built on that cached server.
    /// </summary>
    public async Task<long> EstimateAsync(string database, BackupKind kind, CancellationToken cancellationToken) =>
        await (await RunnerAsync(cancellationToken).ConfigureAwait(false))
            .EstimateBackupSizeAsync(database, kind, cancellationToken).ConfigureAwait(false);

    public async Task<BackupRunResult> BackupAsync(BackupRequest request, IProgress<int> progress, CancellationToken cancellationToken) =>
        await (await RunnerAsync(cancellationToken).ConfigureAwait(false))
            .BackupAsync(request, progress, cancellationToken).ConfigureAwait(false);

    public async Task VerifyAsync(string serverSidePath, string database, IProgress<int> progress, CancellationToken cancellationToken) =>
        await (await RunnerAsync(cancellationToken).ConfigureAwait(false))
            .VerifyAsync(serverSidePath, database, progress, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Reads without the server info, so it does not trigger a probe.
    /// </summary>
    public Task<RowCountSnapshot> ReadRowCountsAsync(string database, CancellationToken cancellationToken) =>
        new RowCountReader(factory).ReadAsync(database, cancellationToken);

    /// <summary>
    /// This and the restore calls below all delegate to the shared runner held in _restore.
    /// </summary>
    public Task<IReadOnlyList<string>> FindLeftoverTestDatabasesAsync(CancellationToken cancellationToken) =>
        _restore.FindLeftoversAsync(cancellationToken);

    public Task<bool> DropTestDatabaseAsync(string testDatabase, CancellationToken cancellationToken) =>
        _restore.DropTestDatabaseAsync(testDatabase, cancellationToken);

    public Task EnsureRestorePrivilegeAsync(CancellationToken cancellationToken) =>
        _restore.EnsureRestorePrivilegeAsync(cancellationToken);

    public Task<IReadOnlyList<RestoreFileEntry>> ReadFileListAsync(string serverSidePath, CancellationToken cancellationToken) =>
        _restore.ReadFileListAsync(serverSidePath, cancellationToken);

    public Task<RestoreTargetFolders> GetTargetFoldersAsync(CancellationToken cancellationToken) =>
        _restore.GetTargetFoldersAsync(cancellationToken);

    public Task<RestoreSpaceCheck> CheckSpaceAsync(IReadOnlyList<RestoreMove> moves, long reserveBytes, CancellationToken cancellationToken) =>
        _restore.CheckSpaceAsync(moves, reserveBytes, cancellationToken);

    public Task RestoreAsync(RestoreStep step, IProgress<int> progress, CancellationToken cancellationToken) =>
        _restore.RestoreAsync(step, progress, cancellationToken);

    public Task<CheckDbResult> CheckDatabaseAsync(string testDatabase, CancellationToken cancellationToken) =>
        _restore.CheckDatabaseAsync(testDatabase, cancellationToken);

    /// <summary>The probed server; probes now when no call has yet.</summary>
    private async Task<ServerInfo> ServerAsync(CancellationToken cancellationToken) =>
        _server ?? await ProbeAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// A new runner for each call; what the calls share is only the factory and the cached server.
    /// </summary>
    private async Task<SqlBackupRunner> RunnerAsync(CancellationToken cancellationToken) =>
        new(factory, await ServerAsync(cancellationToken).ConfigureAwait(false));
}
