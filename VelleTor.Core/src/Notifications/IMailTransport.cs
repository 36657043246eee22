namespace VelleTor.Core.Notifications;

using MimeKit;

/// <summary>
/// Hands one composed message to mail delivery.
/// </summary>
/// <remarks>
/// The seam for tests: the real implementation opens <c>SmtpClient</c>,
/// tests substitute a recorder. Throw on failure; the notifier decides what
/// failure means for the run.
/// </remarks>
public interface IMailTransport
{
    /// <summary>
    /// Sends one message to the configured server.
    /// </summary>
    /// <param name="message">The fully composed message.</param>
    /// <param name="cancellationToken">Triggers cancellation.</param>
    Task SendAsync(MimeMessage message, CancellationToken cancellationToken);
}
