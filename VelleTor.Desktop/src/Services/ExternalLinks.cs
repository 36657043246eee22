using System.Diagnostics;

namespace VelleTor.Desktop.Services;

/// <summary>Opens web pages in the user's browser.</summary>
public static class ExternalLinks
{
    /// <summary>Opens <paramref name="uri"/> with the shell's default handler.</summary>
    public static void Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
