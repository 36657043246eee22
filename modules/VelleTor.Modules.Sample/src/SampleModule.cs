using System.Resources;
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;
using VelleTor.Core.Modules;

namespace VelleTor.Modules.Sample;

/// <summary>
/// The smallest module the platform installs: a configuration section with no settings of its own,
/// no messages and no jobs.
/// </summary>
public sealed class SampleModule : ModuleBase<ModuleOptions>
{
    public const string ModuleId = "sample";

    public override string Id => ModuleId;

    public override int ConfigSchemaVersion => 1;

    public override IReadOnlyDictionary<string, ResourceManager> MessageSources { get; } =
        new Dictionary<string, ResourceManager>(StringComparer.Ordinal);

    protected override IReadOnlyList<LocalizedMessage> Validate(ModuleOptions options) => [];

    protected override IReadOnlyList<JobDefinition> GetJobs(ModuleOptions options) => [];
}
