namespace VelleTor.Core.Licensing;

/// <summary>
/// Names of modules entitled by licensing; typed so the list cannot be
/// mistyped into a silent text mismatch.
/// </summary>
public static class LicenseModules
{
    /// <summary>
    /// Backup module registration key.
    /// </summary>
    public const string Backup = "backup";
    /// <summary>
    /// Analysis module registration key.
    /// </summary>
    public const string Analysis = "analysis";
}
