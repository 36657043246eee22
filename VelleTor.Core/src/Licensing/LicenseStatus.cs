namespace VelleTor.Core.Licensing;

/// <summary>
/// The state of the licence.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Grace, Expired, InvalidKey and WrongServer each name a different licence problem.
    /// </summary>
    Free,
    Active,
    Grace,
    Expired,
    InvalidKey,
    WrongServer
}
