namespace VelleTor.Core.Licensing;

/// <summary>
/// The repeated question: what may this agent do right now.
/// </summary>
public interface ILicenseProvider
{
    /// <summary>
    /// The state as of the most recent load or revalidation.
    /// </summary>
    LicenseState Current { get; }
}
