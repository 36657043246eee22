using VelleTor.Core.Licensing;

namespace VelleTor.Desktop.Services;

/// <summary>The licence as the screens see it: what is in force, and taking a key in or out.</summary>
public interface ILicenseAccess
{
    /// <summary>What the server may do right now.</summary>
    LicenseState Current { get; }

    /// <summary>Whether this build can verify a long (signed) key; a short key goes to the cloud either way.</summary>
    bool AcceptsKeys { get; }

    /// <summary>Activates a key, with the cloud when the server is paired.</summary>
    Task<LicenseActivation> ActivateAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Removes the licence, releasing its cloud seat first when paired.</summary>
    Task<LicenseDeactivation> DeactivateAsync(CancellationToken cancellationToken = default);
}
