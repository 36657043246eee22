using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>
/// Creates the backup target a configuration entry describes. Kept apart from
/// the jobs so the scheduler never depends on any particular protocol library;
/// tests replace it with fakes.
/// </summary>
public static class TargetFactory
{
    /// <summary>
    /// Creates a target for the given configuration.
    /// </summary>
    /// <param name="options">The targets.json entry.</param>
    /// <param name="resolveSecret">
    /// Resolves a named secret for the Local Service account (see SecretStore).
    /// </param>
    /// <param name="time">Time source written into manifest entries; the system clock by default.</param>
    /// <param name="drive">
    /// Cloud-drive settings supplied by the host: the HTTP handler, the client id,
    /// storage of rotated secrets, the delay and the chunk size. Null uses defaults.
    /// </param>
    public static IBackupTarget Create(
        TargetOptions options,
        Func<string, Secret> resolveSecret,
        TimeProvider? time = null,
        DriveTargetSettings? drive = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(resolveSecret);

        // Validation runs before any secret is resolved, so the null-forgiving secret names below
        // rely on the validator having rejected missing ones.
        var problems = TargetOptionsValidator.Validate(options);
        if (problems.Count > 0)
        {
            // No secret value, password, client secret or token in this message.
            throw new TargetException(
                new LocalizedMessage("TGT-2020", options.Id ?? string.Empty),
                $"Target '{options.Id}' settings are invalid: " + string.Join("; ", problems),
                isTransient: false);
        }

        switch (options.Type)
        {
            case TargetType.Local:
                return new FileSystemTarget(options.Id, TargetType.Local,
                    options.Path.Trim(), new ServiceAccountContext(), time);
            case TargetType.Unc:
                // Network shares by that path are Windows's; elsewhere the share cannot be reached.
                if (!OperatingSystem.IsWindows())
                    throw new TargetException(new LocalizedMessage("TGT-2004", options.Id, options.Path.Trim()),
                        $"Target '{options.Id}' ({options.Path.Trim()}): network shares need Windows.");
                // A UNC path uses the service account unless a user name is set; only then is a
                // password resolved and a logon made.
                IFileAccessContext access = string.IsNullOrWhiteSpace(options.UserName)
                    ? new ServiceAccountContext()
                    : NetworkCredentialContext.LogOn(
                        options.UserName,
                        resolveSecret(options.PasswordSecretName!),
                        options.Id,
                        options.Path.Trim());
                return new FileSystemTarget(options.Id, TargetType.Unc,
                    options.Path.Trim(), access, time);
            case TargetType.S3:
                var secretKey = resolveSecret(options.SecretKeySecretName!);
                // Without an endpoint the host is built from the region, e.g. region eu-west-1
                // gives s3.eu-west-1.amazonaws.com.
                var endpoint = string.IsNullOrWhiteSpace(options.Endpoint)
                    ? "s3." + options.Region?.Trim() + ".amazonaws.com"
                    : options.Endpoint!.Trim();
                var client = S3Target.CreateClient(options, secretKey.Reveal());
                return new S3Target(options.Id, client, options.Bucket!.Trim(),
                    options.Prefix, options.PartSizeMiB, endpoint, time);
            case TargetType.Ftp:
            case TargetType.Ftps:
                return new RemoteFolderTarget(options.Id, options.Type,
                    options.DisplayLocation, options.Path,
                    new FtpConnector(options, resolveSecret(options.PasswordSecretName!)), time);
            case TargetType.Sftp:
                // SFTP password is optional; the passphrase is resolved only when both a key path
                // and a passphrase secret name are given.
                var sshPassword = string.IsNullOrWhiteSpace(options.PasswordSecretName)
                    ? null : resolveSecret(options.PasswordSecretName);
                var passphrase = string.IsNullOrWhiteSpace(options.PrivateKeyPath)
                    || string.IsNullOrWhiteSpace(options.PrivateKeyPassphraseSecretName)
                    ? null
                    : resolveSecret(options.PrivateKeyPassphraseSecretName);
                return new RemoteFolderTarget(options.Id, options.Type,
                    options.DisplayLocation, options.Path,
                    new SftpConnector(options, sshPassword, passphrase), time);
            case TargetType.GoogleDrive:
            case TargetType.OneDrive:
                // Drive targets need a clock for token expiry, so the system clock is substituted
                // here when none was passed.
                return CreateDrive(options, resolveSecret, time ?? TimeProvider.System, drive);
            default:
                throw new TargetException(
                    new LocalizedMessage("TGT-1003", options.Id, options.Type.ToString()),
                    $"Target '{options.Id}': unsupported type {options.Type}.",
                    isTransient: false);
        }
    }

    private static DriveTargetBase CreateDrive(
        TargetOptions options,
        Func<string, Secret> resolveSecret,
        TimeProvider time,
        DriveTargetSettings? drive)
    {
        var provider = DriveTargetSettings.ProviderFor(options);

        // A missing or blank client id has no upstream default, so fail here with
        // an error that names the target and the provider.
        var clientId = DriveTargetSettings.EffectiveClientId(options, drive);
        if (clientId is null)
        {
            throw new TargetException(
                new LocalizedMessage("TGT-2030", options.Id, provider.Name),
                $"Target '{options.Id}': no OAuth client id is configured for {provider.Name}.",
                isTransient: false);
        }

        var clientSecret = string.IsNullOrWhiteSpace(options.ClientSecretSecretName)
            ? null
            : resolveSecret(options.ClientSecretSecretName);
        // The trimmed name is kept so a rotated refresh token is stored back under the same secret
        // it was read from.
        var refreshName = options.RefreshTokenSecretName!.Trim();
        var refreshToken = resolveSecret(refreshName);
        // A host-supplied handler replaces the default one entirely, including its timeouts.
        var httpHandler = drive?.CreateHandler?.Invoke() ?? new SocketsHttpHandler
        {
            // Retry lives in the dispatcher; fail over promptly instead of
            // stalling a backup on an unhealthy link.
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        // Ten minutes bounds a single request, which must cover the largest upload chunk on a slow
        // link.
        var httpClient = new HttpClient(httpHandler) { Timeout = TimeSpan.FromMinutes(10), };
        var delay = drive?.Delay ?? ((span, token) => Task.Delay(span, token));
        var client = new OAuthClient(provider, clientId, clientSecret);
        var tokens = new OAuthTokenSource(
            options.Id,
            client,
            refreshToken,
            httpClient,
            drive?.StoreSecret is { } store
                ? rotated => store(refreshName, rotated)
                : null,
            time);
        var http = new DriveHttp(options.Id, provider.Name, httpClient, tokens, delay, time);
        var folderId = options.FolderId;

        return options.Type == TargetType.GoogleDrive
            ? new GoogleDriveTarget(options.Id, options.DisplayLocation,
                DriveFolder.Segments(options.Path), folderId, http, time, drive?.ChunkSizeBytes)
            : new OneDriveTarget(options.Id, options.DisplayLocation,
                DriveFolder.Segments(options.Path), folderId, options.FullDriveAccess, http, time,
                drive?.ChunkSizeBytes);
    }
}
