namespace VelleTor.Backup.Targets;

/// <summary>TLS on an FTP control connection.</summary>
public enum FtpTlsMode
{
    /// <summary>Plain FTP.</summary>
    None,

    /// <summary>AUTH TLS after connecting (port 21).</summary>
    Explicit,

    /// <summary>TLS from the first byte (port 990).</summary>
    Implicit,
}
