using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelleTor.Backup.Packaging.Internal;

/// <summary>
/// The header as SdlbWriter.BuildHeader lays it out, read with exactly its own length so the
/// records follow on a source that cannot seek.
/// </summary>
internal sealed class ParsedHeader
{
    private readonly byte[] _raw;

    private ParsedHeader(byte[] raw, SdlbHeader header)
    {
        _raw = raw;
        Public = header;
    }

    public SdlbHeader Public { get; }

    public byte[] KeyId => _raw[12..20];
    public byte[] WrapNonce => _raw[20..32];
    public byte[] WrappedKey => _raw[32..64];
    public byte[] WrapTag => _raw[64..80];

    /// <summary>The first 20 bytes, which the wrap of the file key authenticates.</summary>
    public byte[] WrapAad => _raw[..20];
    public byte[] BaseNonce => _raw[80..92];

    /// <summary>SHA-256 of the whole header, metadata included, as the writer computes it.</summary>
    public byte[] Hash() => SHA256.HashData(_raw);

    public static async Task<ParsedHeader> ReadAsync(Stream source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        var fixedPart = new byte[SdlbFormat.FixedHeaderLength];
        await ReadExactlyAsync(source, fixedPart, ct).ConfigureAwait(false);

        if (!fixedPart.AsSpan(0, 4).SequenceEqual(SdlbFormat.Magic))
            throw PackagingErrors.HeaderDamaged("the file does not start with the .sdlb magic");
        int version = BinaryPrimitives.ReadUInt16LittleEndian(fixedPart.AsSpan(4));
        if (version != SdlbFormat.Version)
            throw PackagingErrors.HeaderDamaged($"format version {version} is not supported");
        var compression = (SdlbCompression)fixedPart[6];
        var cipher = (SdlbCipher)fixedPart[7];
        if (!Enum.IsDefined(compression) || !Enum.IsDefined(cipher))
            throw PackagingErrors.HeaderDamaged($"compression {fixedPart[6]} or cipher {fixedPart[7]} is unknown");
        uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(fixedPart.AsSpan(8));
        if (chunkSize is < 4_096 or > 16_777_216)
            throw PackagingErrors.HeaderDamaged($"chunk size {chunkSize} is out of range");
        uint metadataLength = BinaryPrimitives.ReadUInt32LittleEndian(fixedPart.AsSpan(92));
        if (metadataLength > SdlbFormat.MaxMetadataLength)
            throw PackagingErrors.HeaderDamaged($"metadata length {metadataLength} is out of range");

        var raw = new byte[SdlbFormat.FixedHeaderLength + (int)metadataLength];
        fixedPart.CopyTo(raw, 0);
        await ReadExactlyAsync(source, raw.AsMemory(SdlbFormat.FixedHeaderLength), ct).ConfigureAwait(false);

        SdlbMetadata metadata;
        try
        {
            metadata = SdlbFormat.DeserializeMetadata(raw.AsSpan(SdlbFormat.FixedHeaderLength))
                ?? throw PackagingErrors.HeaderDamaged("metadata is null");
        }
        catch (JsonException ex)
        {
            throw PackagingErrors.HeaderDamaged("metadata is not valid JSON", ex);
        }

        var header = new SdlbHeader(version, compression, cipher, (int)chunkSize,
            MasterKey.FormatKeyId(raw.AsSpan(12, MasterKey.KeyIdLength)), metadata, raw.Length);
        return new ParsedHeader(raw, header);
    }

    private static async Task ReadExactlyAsync(Stream source, Memory<byte> buffer, CancellationToken ct)
    {
        try { await source.ReadExactlyAsync(buffer, ct).ConfigureAwait(false); }
        catch (EndOfStreamException ex) { throw PackagingErrors.HeaderDamaged("the file ends inside the header", ex); }
    }
}
