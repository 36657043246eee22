namespace VelleTor.Core.Licensing;

/// <summary>
/// Where the licence came from.
/// </summary>
public enum LicenseSource
{
    /// <summary>
    /// None goes with no licence at all.
    /// </summary>
    None,
    Key,
    Cloud
}
