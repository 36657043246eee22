namespace VelleTor.Backup.Targets;

/// <summary>Receives the browser's redirect at the end of an OAuth sign-in.</summary>
public interface ILoopbackListener
{
    /// <summary>Starts listening on <paramref name="host"/>; returns the redirect URI.</summary>
    Uri Start(string host);

    /// <summary>The first request that carries a code or an error.</summary>
    Task<Uri> WaitForCallbackAsync(CancellationToken cancellationToken);

    /// <summary>Answers the waiting browser with the result page.</summary>
    Task CompleteAsync(bool success, string message, CancellationToken cancellationToken);
}

/// <summary>Opens a sign-in page in the user's browser.</summary>
public interface IBrowserLauncher
{
    Task OpenAsync(Uri url, CancellationToken cancellationToken);
}
