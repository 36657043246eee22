using System.Net.Http;
using VelleTor.Backup.Targets;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The one wiring point for Google Drive's browser consent. Everything gets
/// injected so each half - the code math, the loopback listener, the browser
/// launch, the token exchange - stays testable on its own.
///
/// The system browser is the right tool for a desktop app: the user signs in
/// on Google's own page and the app never sees a password.
/// </summary>
public sealed class DriveSignInKit : IDisposable
{
    /// <summary>
    /// Shared for the app's lifetime. A per-call client is a documented socket
    /// leak; this one sets its own ceiling so a hung token endpoint cannot
    /// strand the sign-in.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Whatever the kit must release besides the flow; null when the caller keeps ownership.
    /// </summary>
    private readonly IDisposable? owned;

    public DriveSignInKit(OAuthPkceFlow flow, IDisposable? owned = null)
    {
        this.owned = owned;
        Flow = flow;
    }

    /// <summary>
    /// Builds the flow the app actually ships with: the system browser and a
    /// loopback listener. The UI language picks Google's consent page so the
    /// user doesn't start out in English.
    /// </summary>
    public static DriveSignInKit CreateDefault()
    {
        var listener = new TcpLoopbackListener();
        var flow = new OAuthPkceFlow(
            SharedHttp,
            listener,
            new ProcessBrowserLauncher(),
            null,
            null,
            Ui.Culture);

        // The listener goes in as the owned resource, so disposing the kit disposes it; the shared
        // HTTP client is never disposed here.
        return new DriveSignInKit(flow, listener);
    }

    /// <summary>The flow the wizard calls: `Flow.SignInAsync(clientId, ...)`.</summary>
    public OAuthPkceFlow Flow { get; }

    /// <summary>
    /// Disposes only the owned resource, never the flow or the shared client, so a kit built with
    /// no owned resource disposes nothing.
    /// </summary>
    public void Dispose() => owned?.Dispose();
}
