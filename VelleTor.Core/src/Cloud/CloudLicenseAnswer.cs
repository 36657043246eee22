using VelleTor.Core.Localization;

namespace VelleTor.Core.Cloud;

/// <summary>
/// The cloud's answer to a licence activation: whether it was reached, its refusal when it
/// refused, and a technical detail for the log.
/// </summary>
public sealed record CloudLicenseAnswer(bool Reachable, LocalizedMessage? Error, string? Detail);
