namespace VelleTor.Core.Licensing;

/// <summary>What a verified long licence key grants.</summary>
/// <param name="ServerIds">The cloud server ids the key is for; empty for any server.</param>
public sealed record LicenseKeyPayload(
    string LicenseId,
    IReadOnlyList<string> ServerIds,
    PlanType Plan,
    IReadOnlyList<string> Modules,
    DateTimeOffset ExpiresAt);

/// <summary>The result of checking a long licence key: its payload, or the step that refused it.</summary>
public sealed record LicenseKeyResult(LicenseKeyPayload? Payload, LicenseKeyFailure? Failure)
{
    public static LicenseKeyResult Valid(LicenseKeyPayload payload) => new(payload, null);

    public static LicenseKeyResult Refused(LicenseKeyFailure failure) => new(null, failure);
}
