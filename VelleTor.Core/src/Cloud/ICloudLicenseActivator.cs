namespace VelleTor.Core.Cloud;

/// <summary>
/// Pairs the agent with the cloud and activates or releases its licence.
/// </summary>
public interface ICloudLicenseActivator
{
    /// <summary>
    /// Whether the agent is paired with the cloud.
    /// </summary>
    bool IsPaired { get; }

    /// <summary>
    /// Activates a licence key with the cloud.
    /// </summary>
    /// <param name="licenseKey">The licence key.</param>
    /// <param name="cancellationToken">Triggers cancellation.</param>
    Task<CloudLicenseAnswer> ActivateAsync(string licenseKey, CancellationToken cancellationToken);

    /// <summary>
    /// Redeems a pairing key.
    /// </summary>
    /// <param name="key">The pairing key.</param>
    /// <param name="cancellationToken">Triggers cancellation.</param>
    Task<CloudPairing> RedeemAsync(string key, CancellationToken cancellationToken);

    /// <summary>
    /// Releases the licence held by this agent.
    /// </summary>
    /// <param name="cancellationToken">Triggers cancellation.</param>
    Task<CloudReleaseAnswer> ReleaseLicenseAsync(CancellationToken cancellationToken);
}
