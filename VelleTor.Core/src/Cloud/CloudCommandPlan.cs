namespace VelleTor.Core.Cloud;

/// <summary>A cloud command resolved to a local run: the module's job and its parameters.</summary>
public sealed record CloudCommandPlan(string Job, IReadOnlyDictionary<string, string> Parameters);
