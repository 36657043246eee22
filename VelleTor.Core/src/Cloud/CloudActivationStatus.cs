namespace VelleTor.Core.Cloud;

/// <summary>
/// The result of asking the cloud to activate a licence.
/// </summary>
public enum CloudActivationStatus
{
    /// <summary>
    /// The agent has no cloud pairing, so no activation was tried.
    /// </summary>
    NotPaired,
    Confirmed,
    Unreachable
}
