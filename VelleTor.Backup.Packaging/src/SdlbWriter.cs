/*
 * Writes an encrypted backup container. A random per-file key is wrapped under the master key into
 * a header, and the header is written first. The source is then streamed through optional
 * Zstandard compression into an encrypting record stream. The plaintext is hashed and counted
 * before compression, and those totals reach the record stream only after the compressor has been
 * disposed. All bytes, header included, go through a hashing sink whose length and hash are
 * returned.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelleTor.Backup.Packaging.Internal;
using ZstdSharp;

namespace VelleTor.Backup.Packaging;

[JsonSerializable(typeof(SdlbMetadata))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class SdlbJsonContext : JsonSerializerContext;

public static class SdlbWriter
{
    /// <summary>
    /// Each read is hashed, counted and forwarded before the next one starts.
    /// </summary>
    internal const int ReadBufferSize = 256 * 1024;

    public static async Task<SdlbWriteResult> WriteAsync(
        Stream source,
        Stream destination,
        MasterKey key,
        SdlbMetadata metadata,
        SdlbWriteOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(metadata);
        options ??= new SdlbWriteOptions();
        Validate(options);

        // Pinned so the garbage collector cannot move the key and leave stray copies; the finally
        // block zeroes it even when header building or writing throws.
        var fileKey = GC.AllocateUninitializedArray<byte>(32, pinned: true);
        try
        {
            RandomNumberGenerator.Fill(fileKey);
            var header = BuildHeader(key, fileKey, metadata, options);
            // The hash covers the whole header, metadata included, and is passed to the record
            // stream together with the base nonce from bytes 80 to 91.
            var headerHash = SHA256.HashData(header);
            var baseNonce = header.AsSpan(80, 12).ToArray();
            
            using var sink = new HashingSink(destination);
            // Written through the sink rather than straight to the destination, so the header is
            // part of the returned length and hash.
            await sink.WriteAsync(header.AsMemory(), ct).ConfigureAwait(false);
            
            using var records = new EncryptingRecordStream(sink, fileKey, headerHash, baseNonce, options.ChunkSize);
            // Cleared as soon as the record stream exists; the finally block clears it again for
            // paths that fail before this point.
            CryptographicOperations.ZeroMemory(fileKey);
            using var originalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            long originalLength;
            if (options.Compression == SdlbCompression.Zstd)
            {
                // leaveOpen keeps the record stream usable after the compressor is disposed,
                // because CompleteAsync still has to run on it.
                var compression = new CompressionStream(records, options.CompressionLevel, 0, leaveOpen: true);
                await using (compression.ConfigureAwait(false))
                {
                    // Zero leaves the library's default; the parameter is set before any data is
                    // written.
                    if (options.CompressionWorkers > 0)
                        compression.SetParameter(ZstdSharp.Unsafe.ZSTD_cParameter.ZSTD_c_nbWorkers, options.CompressionWorkers);
                    originalLength = await PumpAsync(source, compression, originalHash, options.Progress, ct).ConfigureAwait(false);
                }
            }
            else
            {
                originalLength = await PumpAsync(source, records, originalHash, options.Progress, ct).ConfigureAwait(false);
            }

            var originalSha = originalHash.GetHashAndReset();
            // Runs after the compression block has closed, so the compressor's final output is
            // already in the record stream.
            await records.CompleteAsync(originalLength, originalSha, ct).ConfigureAwait(false);
            await destination.FlushAsync(ct).ConfigureAwait(false);
            
            return new SdlbWriteResult(originalLength, Convert.ToHexStringLower(originalSha), records.TotalPlainBytes, sink.Length, sink.HashHex());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    /// <summary>
    /// Hashes and counts the uncompressed bytes before they reach the target. Progress gets the
    /// running total, for example 262144 and then 524288 after two full reads. An empty source
    /// returns 0.
    /// </summary>
    private static async Task<long> PumpAsync(Stream source, Stream target, IncrementalHash hash, IProgress<long>? progress, CancellationToken ct)
    {
        var buffer = new byte[ReadBufferSize];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            total += read;
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            progress?.Report(total);
        }
        return total;
    }

    private static void Validate(SdlbWriteOptions options)
    {
        if (!Enum.IsDefined(options.Compression))
            throw new ArgumentOutOfRangeException(nameof(options), options.Compression, "Unknown compression.");
        if (options.ChunkSize is < 4_096 or > 16_777_216)
            throw new ArgumentOutOfRangeException(nameof(options), options.ChunkSize, "Chunk size is out of range.");
        // Checked even when compression is off.
        if (options.CompressionLevel is < 1 or > 22)
            throw new ArgumentOutOfRangeException(nameof(options), options.CompressionLevel, "Zstandard level must be 1-22.");
        if (options.CompressionWorkers is < 0 or > 64)
            throw new ArgumentOutOfRangeException(nameof(options), options.CompressionWorkers, "Worker count must be 0-64.");
    }

    /// <summary>
    /// Layout: 0-3 magic, 4-5 version, 6 compression, 7 the constant 1, 8-11 chunk size, key id
    /// from 12, 20-31 wrap nonce, 32-63 wrapped file key, 64-79 tag, 80-91 base nonce, 92-95
    /// metadata length, then metadata.
    /// </summary>
    private static byte[] BuildHeader(MasterKey key, ReadOnlySpan<byte> fileKey, SdlbMetadata metadata, SdlbWriteOptions options)
    {
        var metadataBytes = SdlbFormat.SerializeMetadata(metadata);
        var buffer = new byte[SdlbFormat.FixedHeaderLength + metadataBytes.Length];
        var span = buffer.AsSpan();

        SdlbFormat.Magic.CopyTo(span);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], SdlbFormat.Version);
        span[6] = (byte)options.Compression;
        span[7] = 1;
        // A chunk size of 1048576 is stored as the bytes 00 00 10 00.
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], (uint)options.ChunkSize);
        key.KeyIdBytes.CopyTo(span[12..]);

        var wrapNonce = span.Slice(20, 12);
        RandomNumberGenerator.Fill(wrapNonce);
        using (var aes = new AesGcm(key.Bytes, SdlbFormat.TagLength))
        {
            // The first 20 bytes serve as associated data, so a changed magic, version, option or
            // key id makes unwrapping fail.
            aes.Encrypt(wrapNonce, fileKey, span.Slice(32, 32), span[64..80], span[..20]);
        }

        RandomNumberGenerator.Fill(span.Slice(80, 12));
        BinaryPrimitives.WriteUInt32LittleEndian(span[92..], (uint)metadataBytes.Length);
        metadataBytes.CopyTo(span[SdlbFormat.FixedHeaderLength..]);
        return buffer;
    }
}
