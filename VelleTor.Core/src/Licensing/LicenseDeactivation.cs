using VelleTor.Core.Cloud;

namespace VelleTor.Core.Licensing;

/// <summary>A release that was switched off: how the license stood, what the cloud
/// answered.</summary>
public sealed record LicenseDeactivation(
    LicenseState State,
    CloudReleaseAnswer CloudAnswer);
