using System.Text.Json;

namespace VelleTor.Backup.Packaging.Internal;

/// <summary>Constants of the .sdlb layout shared by SdlbWriter, ParsedHeader and the record streams.</summary>
internal static class SdlbFormat
{
    public const ushort Version = 1;
    public const int FixedHeaderLength = 96;

    /// <summary>Metadata is a few hundred bytes of JSON; a larger length means a damaged header.</summary>
    public const int MaxMetadataLength = 64 * 1024;

    public const int TagLength = 16;

    /// <summary>Each record starts with its type byte and the u32 length of its ciphertext.</summary>
    public const int RecordPrefixLength = 5;
    public const byte DataRecord = 0;
    public const byte TrailerRecord = 1;

    /// <summary>Trailer: u64 compressed length, u64 original length, 32 bytes SHA-256 of the original.</summary>
    public const int TrailerLength = 48;

    public static ReadOnlySpan<byte> Magic => "SDLB"u8;

    public static byte[] SerializeMetadata(SdlbMetadata metadata)
        => JsonSerializer.SerializeToUtf8Bytes(metadata, SdlbJsonContext.Default.SdlbMetadata);

    public static SdlbMetadata? DeserializeMetadata(ReadOnlySpan<byte> json)
        => JsonSerializer.Deserialize(json, SdlbJsonContext.Default.SdlbMetadata);

    /// <summary>
    /// The nonce of record <paramref name="index"/> is the base nonce with the index XORed into its
    /// last 8 bytes, big-endian, so records cannot be reordered, dropped or repeated unnoticed.
    /// </summary>
    public static void RecordNonce(ReadOnlySpan<byte> baseNonce, long index, Span<byte> nonce)
    {
        baseNonce.CopyTo(nonce);
        for (int i = 0; i < 8; i++)
            nonce[11 - i] ^= (byte)(index >> (8 * i));
    }

    /// <summary>Associated data of a record: the header hash, then the record type.</summary>
    public static byte[] RecordAad(byte[] headerHash, byte type)
    {
        var aad = new byte[headerHash.Length + 1];
        headerHash.CopyTo(aad, 0);
        aad[^1] = type;
        return aad;
    }
}
