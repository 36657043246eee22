using VelleTor.Core;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>The answer of a host-key discovery: the key to confirm, or why there is none.</summary>
public sealed record HostKeyDiscovery(HostKeyInfo? Key, LocalizedMessage? Error);

/// <summary>What the target editor does before a target is saved: test it, and read an SFTP server's host key.</summary>
public static class TargetTools
{
    /// <summary>
    /// Validates, builds and tests a file or remote target. Drive targets go through the backup
    /// module, which holds the OAuth settings. Settings and build errors become an unhealthy answer.
    /// </summary>
    public static async Task<TargetHealth> TestAsync(TargetOptions options, Func<string, Secret> resolveSecret,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        var id = string.IsNullOrWhiteSpace(options.Id) ? "?" : options.Id;
        var errors = TargetOptionsValidator.Validate(options);
        if (errors.Count > 0)
        {
            return new TargetHealth(id, false, errors[0], string.Join("; ", errors));
        }

        IBackupTarget target;
        try
        {
            target = TargetFactory.Create(options, resolveSecret);
        }
        catch (SdlException exception)
        {
            return new TargetHealth(id, false, exception.UserMessage, SecretRedactor.Redact(exception.Message));
        }

        await using (target.ConfigureAwait(false))
        {
            return await target.TestAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Connects to the target's SFTP host without trusting it and returns the key it presents,
    /// so the user can confirm it before anything is sent.
    /// </summary>
    public static async Task<HostKeyDiscovery> DiscoverHostKeyAsync(TargetOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        var id = string.IsNullOrWhiteSpace(options.Id) ? "?" : options.Id;
        if (!RemoteSupport.IsValidHost(options.Host!))
        {
            return new HostKeyDiscovery(null, new LocalizedMessage(TargetsMessages.HostInvalid, id, options.Host ?? string.Empty));
        }

        try
        {
            return new HostKeyDiscovery(
                await SftpConnector.DiscoverAsync(options.Host!.Trim(), options.EffectivePort, cancellationToken).ConfigureAwait(false),
                null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new HostKeyDiscovery(null, new LocalizedMessage(TargetsMessages.RemoteUnreachable, id, options.DisplayLocation));
        }
    }
}
