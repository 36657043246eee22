using VelleTor.Core.Localization;

namespace VelleTor.Core.Cloud;

/// <summary>The cloud's answer to a release.</summary>
/// <param name="Status">The outcome of the request.</param>
/// <param name="Released">Activations actually released.</param>
/// <param name="Error">Why the request did not complete; <see langword="null"/> on success.</param>
public sealed record CloudReleaseAnswer(
    CloudReleaseStatus Status,
    int Released = 0,
    LocalizedMessage? Error = null);
