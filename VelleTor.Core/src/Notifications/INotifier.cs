namespace VelleTor.Core.Notifications;

/// <summary>
/// Transport abstraction. SMTP and file use one immutable message, so sink code never duplicates message selection.
/// </summary>
public interface INotifier
{
    /// <summary>Sends one already-composed message.</summary>
    /// <param name="notification">Message content to deliver.</param>
    /// <param name="cancellationToken">Cancels the (possibly networked) delivery.</param>
    Task SendAsync(Notification notification, CancellationToken cancellationToken);

    /// <summary>
    /// Delivers messages whose earlier attempt failed. Implementations for which that
    /// never applies (such as the file notifier) may return immediately.
    /// </summary>
    /// <param name="cancellationToken">Cancels each retried delivery.</param>
    Task FlushAsync(CancellationToken cancellationToken);
}

/// <summary>Notifier that discards every message.</summary>
public sealed class NullNotifier : INotifier
{
    /// <summary>Singleton instance used when no transport is configured.</summary>
    public static readonly NullNotifier Instance = new();

    /// <summary>
    /// Private so that Instance is the only instance.
    /// </summary>
    private NullNotifier()
    {
    }

    /// <summary>
    /// Completes at once and ignores cancellation, so callers can use it where a real transport
    /// would go.
    /// </summary>
    public Task SendAsync(Notification notification, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
