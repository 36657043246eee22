using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>The answer of a target test: the message to show, and the detail for logs.</summary>
public sealed record TargetHealth(string TargetId, bool Healthy, LocalizedMessage Message, string? Detail);
