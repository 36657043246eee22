using System.Security.Cryptography;
using VelleTor.Backup.Packaging;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core.Config;
using VelleTor.Core.Licensing;
using VelleTor.Core.Security;

namespace VelleTor.Modules.Backup;

/// <summary>
/// The shared, UI-independent state of the backup module: its stores under the agent root, the
/// SQL, packaging and target seams the jobs run through, and the license provider.
/// </summary>
public sealed class BackupServices
{
    /// <summary>
    /// Built lazily and once, so the secrets file and the license service are only touched when
    /// something first needs Default.
    /// </summary>
    private static readonly Lazy<BackupServices> DefaultInstance = new(CreateDefault);

    public static BackupServices Default => DefaultInstance.Value;

    private readonly Func<BackupOptions, ISqlBackupOperations> _createSql;
    private readonly Func<TargetOptions, OAuthOptions?, IBackupTarget> _openTarget;
    private int _startupCleanupDone;
    private int _startupCleanupFailureReported;

    /// <summary>
    /// Internal so that tests can supply their own SQL, disk, packaging and target seams.
    /// </summary>
    internal BackupServices(
        AgentPaths paths,
        Func<BackupOptions, ISqlBackupOperations> createSql,
        IFreeSpaceProbe freeSpace,
        IBackupPackager packager,
        IBackupUnpacker unpacker,
        Func<TargetOptions, OAuthOptions?, IBackupTarget> openTarget,
        ILicenseProvider? license)
    {
        Paths = paths;
        _createSql = createSql;
        FreeSpace = freeSpace;
        Packager = packager;
        Unpacker = unpacker;
        _openTarget = openTarget;
        License = license;
        ProgressFiles = new BackupProgressFiles(paths.ProgressDirectory);
        State = new BackupStateStore(Path.Combine(paths.Root, BackupStateStore.FileName));
        RowCounts = new RowCountStore(paths.RowCountsDirectory);
        ProtectedJobs = ProtectedJobStore.ForRoot(paths.Root);
        // Targets are opened with the OAuth section of the configuration the jobs were built from.
        Uploader = new TargetUploader(new TargetDispatcher(), target => _openTarget(target, OAuth));
    }

    public AgentPaths Paths { get; }

    /// <summary>The progress files the admin UI polls.</summary>
    public BackupProgressFiles ProgressFiles { get; }

    /// <summary>The row counts taken at backup time, one side file per package.</summary>
    public RowCountStore RowCounts { get; }

    public ILicenseProvider? License { get; set; }

    /// <summary>The backup jobs the free plan keeps running after an upgrade.</summary>
    public ProtectedJobStore? ProtectedJobs { get; }

    internal BackupStateStore State { get; }

    internal IFreeSpaceProbe FreeSpace { get; }

    internal IBackupPackager Packager { get; }

    internal IBackupUnpacker Unpacker { get; }

    internal ITargetUploader Uploader { get; }

    /// <summary>
    /// The OAuth section of the configuration the jobs were last built from; the module sets it in
    /// GetJobs, as it updates its cloud mapper there.
    /// </summary>
    internal OAuthOptions? OAuth { get; set; }

    /// <summary>Whether the leftover test databases have been swept since the agent started.</summary>
    internal bool StartupCleanupDone => Volatile.Read(ref _startupCleanupDone) == 1;

    /// <summary>Raised for each timed phase of a database's backup.</summary>
    public event Action<BackupPhaseTiming>? PhaseTimed;

    /// <summary>The SQL operations against the instance <paramref name="options"/> connect to.</summary>
    internal ISqlBackupOperations CreateSql(BackupOptions options) => _createSql(options);

    /// <summary>Opens one configured target, with the global OAuth settings for Drive targets.</summary>
    internal IBackupTarget OpenTarget(TargetOptions target, OAuthOptions? oauth) => _openTarget(target, oauth);

    /// <summary>Hands the timing of one backup phase to whoever listens.</summary>
    internal void Report(BackupPhaseTiming timing) => PhaseTimed?.Invoke(timing);

    internal void MarkStartupCleanupDone() => Volatile.Write(ref _startupCleanupDone, 1);

    /// <summary>True for the first caller only: a failed startup sweep is reported once.</summary>
    internal bool TryClaimStartupCleanupFailureReport() =>
        Interlocked.Exchange(ref _startupCleanupFailureReported, 1) == 0;

    /// <summary>
    /// The production wiring: live SQL Server, the volume's free space, .sdlb packaging under the
    /// vault's master key, targets through the target library, and the agent's license service.
    /// </summary>
    public static BackupServices Create(AgentPaths paths, Func<string, Secret> resolveSecret, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(resolveSecret);
        var packager = new SdlbPackager(() => MasterKey.FromBase64(resolveSecret(BackupOptions.MasterKeySecretName)));
        // Rotated Drive refresh tokens are written back to the same machine-scoped vault.
        var vault = new Lazy<SecretVault>(() => new SecretVault(paths.SecretsFile, DataProtectionScope.LocalMachine));
        return new BackupServices(
            paths,
            options => new SqlBackupOperations(new SqlConnectionFactory(options.Connection, resolveSecret)),
            new FreeSpaceProbe(),
            packager,
            packager,
            (target, oauth) => BackupTargets.Create(target, oauth, resolveSecret,
                (name, secret) => vault.Value.Set(name, secret.Reveal()), clock),
            LicenseService.Create(paths, clock));
    }

    private static BackupServices CreateDefault()
    {
        // A null argument leaves AgentPaths to choose its root itself.
        var paths = new AgentPaths(null);
        var vault = new SecretVault(paths.SecretsFile, DataProtectionScope.LocalMachine);
        return Create(paths, vault.Get);
    }
}
