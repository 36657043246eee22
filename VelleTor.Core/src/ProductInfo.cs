using System.Globalization;
using System.Reflection;
using VelleTor.Core.Localization;

namespace VelleTor.Core;

/// <summary>The product's name, version and current plan, as shown to people and the cloud.</summary>
public static class ProductInfo
{
    public const string Name = "VelleTor";

    private static Func<PlanType> _planSource = static () => PlanType.Free;

    /// <summary>The build version, e.g. "1.0.0" (without source-control suffix).</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>The plan in force for this process; <see cref="PlanType.Free"/> until a source is set.</summary>
    public static PlanType Plan => _planSource();

    /// <summary>Hooks the process-wide plan lookup; a later call replaces the hook.</summary>
    public static void UsePlanSource(Func<PlanType> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _planSource = source;
    }

    /// <summary>The plan word (CORE-4101..4104) in the given language.</summary>
    public static string PlanName(MessageCatalog catalog, CultureInfo culture, PlanType plan)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var code = plan switch
        {
            PlanType.Backup => CoreCodes.PlanBackup,
            PlanType.Analysis => CoreCodes.PlanAnalysis,
            PlanType.Bundle => CoreCodes.PlanBundle,
            _ => CoreCodes.PlanFree,
        };
        return catalog.Format(new LocalizedMessage(code), culture);
    }

    /// <summary>Product name, version and current plan for a window title.</summary>
    public static string WindowTitle(MessageCatalog catalog, CultureInfo culture) =>
        $"{Name} {Version} ({PlanName(catalog, culture, Plan)})";

    private static string ReadVersion()
    {
        var assembly = typeof(ProductInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
