namespace VelleTor.Core.Notifications;

/// <summary>
/// How the connection is secured; named as in the configuration.
/// </summary>
public enum SmtpSecurity
{
    /// <summary>
    /// Try STARTTLS, and fall back to plain only when the server
    /// offers nothing at all.
    /// </summary>
    Auto,
    /// <summary>
    /// STARTTLS required; plain is never used afterwards.
    /// </summary>
    StartTls,
    /// <summary>
    /// TLS from the first byte, on the implicit-TLS port (usually 465).
    /// </summary>
    SslOnConnect,
    /// <summary>
    /// Plain text, no encryption. For relays.
    /// </summary>
    None
}
