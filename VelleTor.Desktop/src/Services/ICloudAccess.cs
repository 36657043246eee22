using VelleTor.Core.Cloud;

namespace VelleTor.Desktop.Services;

/// <summary>The cloud connection as the settings panel sees it.</summary>
public interface ICloudAccess
{
    /// <summary>The local picture of the connection; no traffic behind it.</summary>
    CloudStatus GetStatus();

    /// <summary>Pairs this server with the code shown in the web panel.</summary>
    Task<CloudPairing> PairAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>Stores the cloud API address in the configuration.</summary>
    void SetApiBaseUrl(string address);

    /// <summary>Forgets the pairing locally.</summary>
    void Unpair();

    /// <summary>Switches the sending of run data on or off.</summary>
    Task SetSendDataAsync(bool enabled, CancellationToken cancellationToken = default);
}
