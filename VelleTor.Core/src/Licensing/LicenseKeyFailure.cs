namespace VelleTor.Core.Licensing;

/// <summary>
/// Names which step rejected a key. The admin report takes the step,
/// to say where to look.
/// </summary>
public enum LicenseKeyFailure
{
    /// <summary>
    /// Wrong prefix or shape.
    /// </summary>
    Format,
    /// <summary>
    /// The payload is not decodable.
    /// </summary>
    Base64,
    /// <summary>
    /// The signature does not check against the built-in key.
    /// </summary>
    Signature,
    /// <summary>
    /// Signed bytes which are not our payload.
    /// </summary>
    Payload
}
