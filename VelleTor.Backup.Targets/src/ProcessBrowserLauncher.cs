using System.Diagnostics;

namespace VelleTor.Backup.Targets;

/// <summary>
/// Opens the consent page through <c>ShellExecute</c>, i.e. in the interactive session's default
/// browser — never embedded, per RFC 8252 §4.1. The operation returns once the shell accepted the
/// request; the callback is what completes the flow, not the process exit.
/// </summary>
public sealed class ProcessBrowserLauncher : IBrowserLauncher
{
    public Task OpenAsync(Uri url, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(url);

        // Defence in depth: only an https page ever reaches the shell.
        if (!string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            throw new ArgumentException("Only https sign-in pages are opened.", nameof(url));
        }

        // UseShellExecute must be true for a URL to be handed to the default browser rather than
        // run as an executable.
        var startInfo = new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true };

        // Process.Start may return null when the shell hands the URL to an already running
        // browser; using tolerates null.
        using (Process.Start(startInfo))
        {
            // Handle closed on return: only the accepted request matters, not the browser process.
        }

        return Task.CompletedTask;
    }
}
