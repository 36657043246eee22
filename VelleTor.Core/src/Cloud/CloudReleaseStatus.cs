namespace VelleTor.Core.Cloud;

/// <summary>
/// The result of asking the cloud to release a licence.
/// </summary>
public enum CloudReleaseStatus
{
    /// <summary>
    /// Refused means the cloud answered but did not release.
    /// </summary>
    NotPaired,
    Released,
    Unreachable,
    Refused
}
