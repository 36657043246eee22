namespace VelleTor.Backup.Targets;

/// <summary>Protocol-neutral backup target configuration.</summary>
public sealed class TargetOptions
{
    /// <summary>Default multipart object size in MiB.</summary>
    public const int DefaultPartSizeMiB = 64;
    /// <summary>Minimum S3 multipart size accepted by AWSSDK.S3.</summary>
    public const int MinPartSizeMiB = 5;
    /// <summary>Maximum S3 multipart size accepted by this application.</summary>
    public const int MaxPartSizeMiB = 5120;

    /// <summary>Stable identifier. Letters, digits, dot, dash and underscore.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Whether this target participates in every upload transaction.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Destination backend.</summary>
    public TargetType Type { get; set; }

    /// <summary>Local path, UNC share, remote folder or drive folder, depending on the target type.</summary>
    public string? Path { get; set; }

    /// <summary>UNC share username, or remote account username for Ftp, Ftps and Sftp targets.</summary>
    public string? UserName { get; set; }

    /// <summary>Secret identifier for the UNC share or remote account password.</summary>
    public string? PasswordSecretName { get; set; }

    /// <summary>Custom HTTPS/HTTP S3 endpoint, including any reverse-proxy prefix.</summary>
    public string? Endpoint { get; set; }

    /// <summary>AWS signing region or custom-endpoint signing region.</summary>
    public string? Region { get; set; }

    /// <summary>Target S3 bucket based on AWS DNS-compatible naming.</summary>
    public string? Bucket { get; set; }

    /// <summary>Cleaned optional virtual-folder prefix inside the bucket.</summary>
    public string? Prefix { get; set; }

    /// <summary>Non-secret S3 access-key identifier (AWS Signature Version 4).</summary>
    public string? AccessKeyId { get; set; }

    /// <summary>Secret identifier for the S3 secret access key. Never the protected value.</summary>
    public string? SecretKeySecretName { get; set; }

    /// <summary>True for path-style custom endpoints; false for virtual-hosted bucket URLs.</summary>
    public bool ForcePathStyle { get; set; }

    /// <summary>Multipart part size 5–5,120 MiB.</summary>
    public int PartSizeMiB { get; set; } = DefaultPartSizeMiB;

    /// <summary>Whether FTP data connections use passive mode.</summary>
    public bool PassiveMode { get; set; } = true;

    /// <summary>Remote server host name or IP literal.</summary>
    public string? Host { get; set; }

    /// <summary>Remote server port. Null selects the protocol default.</summary>
    public int? Port { get; set; }

    /// <summary>TLS mode. Null selects Explicit for Ftps and None for Ftp.</summary>
    public FtpTlsMode? TlsMode { get; set; }

    /// <summary>Expected TLS certificate thumbprint.</summary>
    public string? TlsCertificateThumbprint { get; set; }

    /// <summary>Expected SSH host-key fingerprint.</summary>
    public string? HostKeyFingerprint { get; set; }

    /// <summary>OpenSSH private-key file path; confidential content never belongs in this element.</summary>
    public string? PrivateKeyPath { get; set; }

    /// <summary>Secret identifier for the private-key passphrase.</summary>
    public string? PrivateKeyPassphraseSecretName { get; set; }

    /// <summary>OAuth client identifier.</summary>
    public string? ClientId { get; set; }

    /// <summary>Secret identifier for the OAuth client secret.</summary>
    public string? ClientSecretSecretName { get; set; }

    /// <summary>Secret identifier for the OAuth refresh token. It is mutable sign-in material.</summary>
    public string? RefreshTokenSecretName { get; set; }

    /// <summary>Optional drive folder ID.</summary>
    public string? FolderId { get; set; }

    /// <summary>OneDrive only: true grants full-drive access; defaults to app-folder access.</summary>
    public bool FullDriveAccess { get; set; }

    /// <summary>Effective TLS mode after applying protocol defaults.</summary>
    public FtpTlsMode EffectiveTlsMode => Type == TargetType.Ftp
        ? FtpTlsMode.None
        : TlsMode ?? FtpTlsMode.Explicit;

    /// <summary>Effective TCP port after applying protocol defaults.</summary>
    public int EffectivePort => Port ?? Type switch
    {
        TargetType.Ftps when EffectiveTlsMode == FtpTlsMode.Implicit => 990,
        TargetType.Sftp => 22,
        _ => 21,
    };

    /// <summary>Display-safe target destination.</summary>
    public string DisplayLocation => Type switch
    {
        TargetType.S3 => $"{(string.IsNullOrWhiteSpace(Endpoint) ? "s3://" : Endpoint!.TrimEnd('/') + "/")}{Bucket}/{S3Target.NormalizePrefix(Prefix)}",
        TargetType.Ftp or TargetType.Ftps or TargetType.Sftp => RemoteFolderTarget.DescribeLocation(this),
        TargetType.GoogleDrive => "googledrive:/" + string.Join('/', DriveFolder.Segments(Path)),
        TargetType.OneDrive => (FullDriveAccess ? "onedrive:/" : "onedrive-app:/")
            + string.Join('/', DriveFolder.Segments(Path)),
        _ => Path ?? string.Empty,
    };
}
