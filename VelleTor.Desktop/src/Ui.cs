/*
 * Localizes the desktop interface. Plain strings come from an embedded resource table looked up in
 * the active culture, and structured module messages go through a catalog filled from the backup
 * and analysis modules. SetLanguage changes the culture that Get, Format and Message all read, and
 * LocExtension and EnumTextConverter feed XAML and bindings through Get. LocExtension hands back a
 * plain string, so text that is already loaded keeps its old language after SetLanguage.
 */
using System.Globalization;
using System.Resources;
using System.Windows.Data;
using System.Windows.Markup;
using VelleTor.Core.Localization;
using VelleTor.Core.Modules;
using VelleTor.Modules.Analysis;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop;

/// <summary>
/// Desktop interface catalog. Missing translations fall back to the neutral
/// resources, and the chosen culture is applied to
/// <see cref="CultureInfo.CurrentUICulture"/>.
/// </summary>
public static class Ui
{
    private static readonly ResourceManager Strings =
        new("VelleTor.Desktop.Resources.UiStrings", typeof(Ui).Assembly);

    public static CultureInfo Culture { get; private set; } = MessageCatalog.DefaultCulture;

    public static ResourceManager Resources => Strings;

    /// <summary>Component catalog for formatting structured messages (logs, errors).</summary>
    public static MessageCatalog Catalog { get; } = CreateCatalog();

    public static void SetLanguage(string? language)
    {
        // Sets the calling thread's UI culture and, through the default, the UI culture of threads
        // started later.
        Culture = MessageCatalog.ResolveCulture(language);
        CultureInfo.CurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }

    public static string DefaultLanguage() =>
        string.Equals(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName, "tr", StringComparison.OrdinalIgnoreCase)
            ? "tr"
            : "en";

    /// <summary>
    /// GetString falls back through parent cultures to the neutral table. A key with no entry
    /// anywhere comes back as itself, so an untranslated Nav_Connection shows "Nav_Connection".
    /// </summary>
    public static string Get(string key) => Strings.GetString(key, Culture) ?? key;

    public static string Format(string key, params object[] args) =>
        string.Format(Culture, Get(key), args);

    /// <summary>Renders a structured module message in the active language.</summary>
    public static string Message(LocalizedMessage message) => Catalog.Format(message, Culture);

    private static MessageCatalog CreateCatalog()
    {
        var catalog = new MessageCatalog();
        // Runs once, during type initialization, and registers the backup sources before the
        // analysis sources.
        foreach (var (prefix, resources) in new BackupModule().MessageSources)
        {
            catalog.Register(prefix, resources);
        }

        foreach (var (prefix, resources) in new AnalysisModule().MessageSources)
        {
            catalog.Register(prefix, resources);
        }

        return catalog;
    }
}

/// <summary>XAML markup: <c>{desk:Loc Key=Nav_Connection}</c>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension(string key) : MarkupExtension
{
    public LocExtension() : this(string.Empty) { }

    [ConstructorArgument("key")]
    public string Key { get; set; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider) => Ui.Get(Key);
}

/// <summary>Enum to localized text: keys are <c>Enum_{Type}_{Member}</c>.</summary>
public sealed class EnumTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is null ? string.Empty : Ui.Get($"Enum_{TypeKey(value)}_{value}");

    /// <summary>
    /// JobKind values use the BackupKind prefix. Any other enum maps to Enum_{TypeName}_{Member},
    /// so DayOfWeek.Monday becomes Enum_DayOfWeek_Monday.
    /// </summary>
    private static string TypeKey(object value) => value is JobKind ? "BackupKind" : value.GetType().Name;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
