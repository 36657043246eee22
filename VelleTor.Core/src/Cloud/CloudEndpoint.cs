using System.Diagnostics.CodeAnalysis;
using VelleTor.Core.Config;

namespace VelleTor.Core.Cloud;

/// <summary>The addresses of the cloud: which API base URLs are allowed, and links into the web portal.</summary>
public static class CloudEndpoint
{
    /// <summary>An absolute https address; plain http only for localhost.</summary>
    public static bool TryParse([NotNullWhen(true)] string? value, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsed)
            || string.IsNullOrEmpty(parsed.Host))
            return false;
        var allowed = parsed.Scheme == Uri.UriSchemeHttps
                      || (parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback);
        if (!allowed)
            return false;
        uri = parsed;
        return true;
    }

    /// <summary>
    /// A page of the web portal (e.g. "order", "support"): the configured URL for that page when one
    /// is set, else the page under the web base URL, with the language as <c>lang</c> when given.
    /// Null when no usable web address is known.
    /// </summary>
    public static Uri? WebLink(CloudOptions? options, string page, string? lang = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(page);
        var configured = page switch
        {
            "order" => options?.OrderUrl,
            "support" => options?.SupportUrl,
            _ => null,
        };
        if (TryParse(configured, out var direct))
            return direct;
        if (!TryParse(options?.WebBaseUrl, out var web) && !TryParse(CloudOptions.DefaultWebBaseUrl, out web))
            return null;
        var link = new Uri(new Uri(web.AbsoluteUri.TrimEnd('/') + "/"), Uri.EscapeDataString(page));
        return string.IsNullOrWhiteSpace(lang)
            ? link
            : new Uri(link.AbsoluteUri + "?lang=" + Uri.EscapeDataString(lang.Trim()));
    }
}
