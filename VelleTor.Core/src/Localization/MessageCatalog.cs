using System.Globalization;
using System.Resources;

namespace VelleTor.Core.Localization;

/// <summary>
/// Turns <see cref="LocalizedMessage"/> codes into text. Each part registers the
/// <see cref="ResourceManager"/> holding its texts under its code prefix (the part of the code
/// before the first '-', e.g. <c>CLI</c> for <c>CLI-0001</c>). A code with no text shows as the
/// code with its arguments.
/// </summary>
public sealed class MessageCatalog
{
    private static readonly CultureInfo[] Languages =
    [
        CultureInfo.GetCultureInfo("en"),
        CultureInfo.GetCultureInfo("tr"),
    ];

    private readonly Dictionary<string, ResourceManager> _sources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    /// <summary>The language used when none is configured or the configured one is not offered.</summary>
    public static CultureInfo DefaultCulture => Languages[0];

    /// <summary>The languages the product offers.</summary>
    public static IReadOnlyList<CultureInfo> AvailableLanguages() => Languages;

    /// <summary>Maps a configured language ("en", "tr-TR", ...) to an offered culture; anything
    /// else gives <see cref="DefaultCulture"/>.</summary>
    public static CultureInfo ResolveCulture(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return DefaultCulture;
        var name = language.Trim();
        var dash = name.IndexOfAny(['-', '_']);
        if (dash > 0)
            name = name[..dash];
        return Languages.FirstOrDefault(c => string.Equals(c.TwoLetterISOLanguageName, name, StringComparison.OrdinalIgnoreCase))
               ?? DefaultCulture;
    }

    /// <summary>Registers the texts of one code prefix; a later registration of the same prefix wins.</summary>
    public void Register(string prefix, ResourceManager resources)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        ArgumentNullException.ThrowIfNull(resources);
        lock (_gate)
        {
            _sources[prefix.TrimEnd('-')] = resources;
        }
    }

    /// <summary>The text of <paramref name="message"/>, or <see cref="LocalizedMessage.ToString"/>
    /// when its code has none.</summary>
    public string Format(LocalizedMessage message, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(message);
        return TryFormat(message, culture, out var text) ? text : message.ToString();
    }

    /// <summary>Looks the code up in the source registered for its prefix; false when there is none
    /// or it holds no text for the code.</summary>
    public bool TryFormat(LocalizedMessage message, CultureInfo culture, out string text)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(culture);
        text = string.Empty;
        var dash = message.Code.IndexOf('-');
        var prefix = dash > 0 ? message.Code[..dash] : message.Code;
        ResourceManager? resources;
        lock (_gate)
        {
            _sources.TryGetValue(prefix, out resources);
        }
        var pattern = resources?.GetString(message.Code, culture);
        if (pattern is null)
            return false;
        text = message.Args.Count == 0
            ? pattern
            : string.Format(culture, pattern, message.Args.Cast<object?>().ToArray());
        return true;
    }
}
