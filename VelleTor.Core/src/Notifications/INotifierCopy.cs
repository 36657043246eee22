namespace VelleTor.Core.Notifications;

/// <summary>
/// The one place that decides whether a notification leaves the building.
/// </summary>
/// <remarks>
/// The orchestrator reports run events to this and the notifier decides
/// whether they leave the building. No SMTP code anywhere else in the
/// agent, and no email without it.
/// </remarks>
public interface INotifier
{
    /// <summary>
    /// Accepts one run event for delivery when its time comes.
    /// </summary>
    /// <returns>
    /// A task which completes once the event has been accepted.
    /// </returns>
    /// <param name="notification">The run event.</param>
    /// <param name="cancellationToken">The cancellation.</param>
    Task SendAsync(Notification notification, CancellationToken cancellationToken);

    /// <summary>
    /// Sends what is pending now.
    /// </summary>
    /// <param name="cancellationToken">The cancellation.</param>
    Task FlushAsync(CancellationToken cancellationToken);
}
