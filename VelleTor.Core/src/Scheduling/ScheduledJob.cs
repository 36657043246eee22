using VelleTor.Core.Jobs;

namespace VelleTor.Core.Scheduling;

/// <summary>Un job enregistré avec son module parent.</summary>
public sealed record ScheduledJob(string ModuleId, JobDefinition Definition)
{
    /// <summary>
    /// Key is ModuleId and job name joined by "/", so each pair gets its own key.
    /// </summary>
    public string Key => $"{ModuleId}/{Definition.Name}";
}
