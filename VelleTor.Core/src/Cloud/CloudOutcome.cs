namespace VelleTor.Core.Cloud;

/// <summary>
/// The outcome of one cloud call.
/// </summary>
public enum CloudOutcome
{
    /// <summary>
    /// Each value after Ok names one kind of failed call.
    /// </summary>
    Ok,
    NotConfigured,
    AddressRejected,
    Unreachable,
    Unauthorized,
    Revoked,
    DataUploadDisabled,
    PayloadTooLarge,
    Rejected
}
