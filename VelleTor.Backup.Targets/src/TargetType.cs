namespace VelleTor.Backup.Targets;

/// <summary>Destination backend of a target; the desktop lists them in this order.</summary>
public enum TargetType
{
    Local,
    Unc,
    S3,
    Ftp,
    Ftps,
    Sftp,
    GoogleDrive,
    OneDrive,
}
