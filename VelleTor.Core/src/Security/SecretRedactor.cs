using System.Text.RegularExpressions;

namespace VelleTor.Core.Security;

/// <summary>
/// Blanks secrets out of text before it is logged, stored or mailed: every value registered in
/// this process, and the values of password-like settings in connection strings and headers.
/// </summary>
public static partial class SecretRedactor
{
    /// <summary>What a secret is replaced with.</summary>
    public const string Mask = "***";

    /// <summary>Shorter values are not registered: they would blank ordinary words.</summary>
    private const int MinimumLength = 4;

    private static readonly Lock Gate = new();
    private static string[] _known = [];

    /// <summary>Remembers a secret value, so that <see cref="Redact"/> removes it from then on.</summary>
    public static void Register(string? value)
    {
        if (value is null || value.Length < MinimumLength)
            return;
        lock (Gate)
        {
            if (_known.Contains(value, StringComparer.Ordinal))
                return;
            // Longest first, so a secret that contains another one is removed whole.
            _known = [.. _known.Append(value).OrderByDescending(v => v.Length)];
        }
    }

    /// <summary>The text with every known secret and every password-like value masked.</summary>
    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        var known = Volatile.Read(ref _known);
        foreach (var value in known)
            text = text.Replace(value, Mask, StringComparison.Ordinal);
        text = SettingPattern().Replace(text, m => m.Groups["key"].Value + Mask);
        return BearerPattern().Replace(text, m => m.Groups["key"].Value + Mask);
    }

    [GeneratedRegex(@"(?<key>\b(?:password|pwd|passphrase|secret|client_secret|access_token|refresh_token|api[_-]?key)\s*[=:]\s*)(?:""[^""]*""|'[^']*'|[^;&\s,""']+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SettingPattern();

    [GeneratedRegex(@"(?<key>\bBearer\s+)[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BearerPattern();
}
