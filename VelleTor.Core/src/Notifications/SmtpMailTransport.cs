/*
 * Sends one composed MIME message per call over a fresh SMTP connection: it connects with the
 * configured security mode, logs in only when credentials are configured, sends the message, then
 * closes the session.
 */
using MailKit.Net.Smtp;
using MimeKit;
using VelleTor.Core.Security;

namespace VelleTor.Core.Notifications;

/// <summary>MailKit adapter. Failures propagate to the caller.</summary>
public sealed class SmtpMailTransport : IMailTransport
{
    private readonly SmtpOptions _options;
    private readonly Func<string, Secret> _resolveSecret;

    public SmtpMailTransport(SmtpOptions options, Func<string, Secret> resolveSecret)
    {
        _options = options;
        _resolveSecret = resolveSecret;
    }

    public async Task SendAsync(MimeMessage message, CancellationToken cancellationToken)
    {
        // Each call opens and disposes its own client, so no connection is shared between sends.
        using var client = new SmtpClient();
        // The setting is in seconds and the client timeout is in milliseconds, so the default 60
        // becomes 60000.
        client.Timeout = _options.TimeoutSeconds * 1000;
        // Any security value outside the three named cases falls back to Auto.
        var security = _options.Security switch
        {
            SmtpSecurity.StartTls => MailKit.Security.SecureSocketOptions.StartTls,
            SmtpSecurity.SslOnConnect => MailKit.Security.SecureSocketOptions.SslOnConnect,
            SmtpSecurity.None => MailKit.Security.SecureSocketOptions.None,
            _ => MailKit.Security.SecureSocketOptions.Auto
        };

        await client.ConnectAsync(_options.Host, _options.Port, security, cancellationToken).ConfigureAwait(false);
        // Login needs both a user name and a secret name; otherwise the message is sent without
        // authentication.
        if (!string.IsNullOrWhiteSpace(_options.UserName) && !string.IsNullOrWhiteSpace(_options.PasswordSecretName))
        {
            var password = _resolveSecret(_options.PasswordSecretName);
            await client.AuthenticateAsync(_options.UserName, password.Reveal(), cancellationToken).ConfigureAwait(false);
        }

        await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        // Passing true sends QUIT before closing the connection.
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
    }
}
