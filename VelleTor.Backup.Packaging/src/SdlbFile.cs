using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelleTor.Core;

namespace VelleTor.Backup.Packaging;

/// <summary>Gateway-built advisory metadata. The cockpit shows it pre-decrypt; any consistency check occurs after decryption.</summary>
public sealed record SdlbMetadata
{
    /// <summary>
    /// All fields are nullable, and none of them is checked before decryption, so a shown value may
    /// be missing or may not match the content.
    /// </summary>
    [JsonPropertyName("database")] public string? Database { get; init; }
    [JsonPropertyName("backupType")] public string? BackupType { get; init; }
    [JsonPropertyName("server")] public string? Server { get; init; }
    [JsonPropertyName("createdUtc")] public string? CreatedUtc { get; init; }
    [JsonPropertyName("originalFileName")] public string? OriginalFileName { get; init; }
}

/// <summary>Values the gateway fixes instead of inheriting a default. Changing one is an explicit decision.</summary>
public sealed record SdlbWriteOptions
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, so each record carries at most 1 MiB of payload.
    /// </summary>
    public const int DefaultChunkSize = 1 << 20;
    public const int DefaultCompressionLevel = 3;

    public SdlbCompression Compression { get; init; } = SdlbCompression.Zstd;

    /// <summary>Zstandard level 3, stated here so a library default change cannot alter archives silently.</summary>
    public int CompressionLevel { get; init; } = DefaultCompressionLevel;

    /// <summary>Zero lets Zstandard size its worker pool from the machine, which varies across containers.</summary>
    public int CompressionWorkers { get; init; }
    public int ChunkSize { get; init; } = DefaultChunkSize;

    /// <summary>Ciphertext bytes written so far, for the pipeline's progress report.</summary>
    public IProgress<long>? Progress { get; init; }
}

public sealed record SdlbWriteResult(long OriginalLength, string OriginalSha256, long CompressedLength, long OutputLength, string OutputSha256);

/// <summary>
/// HeaderLength gives the size of the header in the container, counted from its start.
/// </summary>
public sealed record SdlbHeader(
    int FormatVersion,
    SdlbCompression Compression,
    SdlbCipher Cipher,
    int ChunkSize,
    string KeyId,
    SdlbMetadata Metadata,
    int HeaderLength);
