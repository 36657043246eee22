using Microsoft.Extensions.Logging.Abstractions;
using VelleTor.Core.Cloud;
using VelleTor.Core.Licensing;
using VelleTor.Core.Results;
using VelleTor.Core.Security;

namespace VelleTor.Desktop.Services;

/// <summary>
/// The licence and the cloud connection of this server, for the desktop: Core's
/// <see cref="LicenseService"/> and <see cref="CloudService"/> over the same data root the agent
/// uses, so both read and write the same files.
/// </summary>
public sealed class DesktopLicensing : ILicenseAccess, ICloudAccess
{
    private readonly AppState _state;
    private readonly LicenseService _license;
    private readonly Lazy<CloudService> _cloud;

    public DesktopLicensing(AppState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        _state = state;
        var paths = state.Paths;
        var cloudState = new CloudStateStore(paths.CloudStateFile);
        // The server id is read on each check, so a pairing made here is seen by the licence at once.
        _license = LicenseService.Create(paths, serverId: () => cloudState.ServerId);
        // Built on first use: the cloud client and its queue exist only once something asks.
        _cloud = new Lazy<CloudService>(() => new CloudService(
            paths,
            state.Vault,
            new CloudClient(() => _state.Config.Cloud?.ApiBaseUrl, AgentKey),
            cloudState,
            () => new CloudOutbox(paths.CloudDatabase),
            _license,
            new SqliteResultStore(paths.ResultsDatabase),
            () => _state.Config.Cloud,
            TimeProvider.System,
            NullLogger.Instance));
    }

    /// <inheritdoc />
    public LicenseState Current => _license.Current;

    /// <summary>Only a build that carries a signing key can verify a long key.</summary>
    public bool AcceptsKeys => LicenseKeys.Trusted(null).Count > 0;

    /// <inheritdoc />
    public Task<LicenseActivation> ActivateAsync(string key, CancellationToken cancellationToken = default)
        => _license.ActivateAsync(key, _cloud.Value, cancellationToken);

    /// <inheritdoc />
    public Task<LicenseDeactivation> DeactivateAsync(CancellationToken cancellationToken = default)
        => _license.DeactivateAsync(_cloud.Value, cancellationToken);

    /// <inheritdoc />
    public CloudStatus GetStatus() => _cloud.Value.GetStatus();

    /// <inheritdoc />
    public Task<CloudPairing> PairAsync(string code, CancellationToken cancellationToken = default)
        => _cloud.Value.PairAsync(code, cancellationToken);

    /// <inheritdoc />
    public void SetApiBaseUrl(string address)
    {
        _state.Config.Cloud ??= new();
        _state.Config.Cloud.ApiBaseUrl = address;
        _state.Save();
    }

    /// <inheritdoc />
    public void Unpair() => _cloud.Value.Unpair();

    /// <inheritdoc />
    public async Task SetSendDataAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // The cloud service writes the switch straight into the file; the copy held here follows,
        // so a later save of the settings does not turn it back.
        await _cloud.Value.SetSendDataAsync(enabled, cancellationToken);
        _state.Config.Cloud ??= new();
        _state.Config.Cloud.SendData = enabled;
    }

    /// <summary>The device key the pairing left in the vault; null when there is none or the vault cannot be read.</summary>
    private string? AgentKey()
    {
        try
        {
            return _state.Vault.TryGet(CloudService.AgentKeySecret, out Secret? key) ? key.Reveal() : null;
        }
        catch (Core.SdlException)
        {
            return null;
        }
    }
}
