namespace VelleTor.Backup.Packaging;

/// <summary>How the payload is compressed before encryption; stored as one byte at header offset 6.</summary>
public enum SdlbCompression : byte
{
    None = 0,
    Zstd = 1,
}

/// <summary>Cipher of the records; stored as one byte at header offset 7. 1 is AES-256-GCM, the only one written.</summary>
public enum SdlbCipher : byte
{
    Aes256Gcm = 1,
}
