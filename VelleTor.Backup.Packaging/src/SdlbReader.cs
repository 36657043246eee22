/*
 * Decrypts and checks a backup container: the header is parsed, its key id compared with the
 * supplied master key, and the per-file key unwrapped with AES-GCM before any record is read.
 * DecryptAsync opens a DecryptSession through OpenAsync and then streams the records, through
 * Zstandard when the header says so, into the destination while hashing the output. VerifyAsync
 * runs the same path into Stream.Null. The session owns the record stream and disposes it, and the
 * trailer checks run only after all content has been written.
 */
using System.Buffers;
using System.Security.Cryptography;
using VelleTor.Backup.Packaging.Internal;
using VelleTor.Core;
using ZstdSharp;

namespace VelleTor.Backup.Packaging;

/// <summary>Reads .sdlb. Verifies the chosen key against its public id before touching a single record byte.</summary>
public static class SdlbReader
{
    /// <summary>Header alone, without a key. Enough to present the container to the user before decrypting.</summary>
    public static async Task<SdlbHeader> ReadHeaderAsync(Stream source, CancellationToken ct = default)
        => (await ParsedHeader.ReadAsync(source, ct).ConfigureAwait(false)).Public;

    /// <summary>Decrypts to <paramref name="destination"/> and verifies SHA-256 and length against the trailer.</summary>
    public static async Task<SdlbReadResult> DecryptAsync(Stream source, Stream destination, MasterKey key, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        using var session = await OpenAsync(source, key, ct).ConfigureAwait(false);
        return await session.CopyToAsync(destination, ct).ConfigureAwait(false);
    }

    /// <summary>Fully decrypts and discards, so every tag and the trailer are checked.</summary>
    public static Task<SdlbReadResult> VerifyAsync(Stream source, MasterKey key, CancellationToken ct = default)
        => DecryptAsync(source, Stream.Null, key, ct);

    /// <summary>
    /// Returns a session positioned just past the header; the caller must dispose it.
    /// </summary>
    internal static async Task<DecryptSession> OpenAsync(Stream source, MasterKey key, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(key);
        var header = await ParsedHeader.ReadAsync(source, ct).ConfigureAwait(false);
        // A byte comparison of key ids, so a wrong key fails with both ids named instead of as an
        // authentication error.
        if (!header.KeyId.SequenceEqual(key.KeyIdBytes))
        {
            throw PackagingErrors.WrongKey(header.Public.KeyId, key.KeyId);
        }

        // Pinned so the GC cannot relocate the unwrapped key and leave copies; it is wiped in the
        // finally block whether OpenAsync returns or throws.
        var fileKey = GC.AllocateUninitializedArray<byte>(32, pinned: true);
        try
        {
            using var wrap = new AesGcm(key.Bytes, SdlbFormat.TagLength);
            // The wrap AAD binds the unwrap to the header, so an altered header or wrong key
            // surfaces here as HeaderDamaged.
            try { wrap.Decrypt(header.WrapNonce, header.WrappedKey, header.WrapTag, fileKey, header.WrapAad); }
            catch (AuthenticationTagMismatchException ex) { throw PackagingErrors.HeaderDamaged("file key unwrap failed authentication", ex); }

            // The record stream gets the header hash and base nonce alongside the file key and
            // chunk size.
            var records = new DecryptingRecordStream(source, fileKey, header.Hash(), header.BaseNonce, header.Public.ChunkSize);
            return new DecryptSession(header.Public, records);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    internal sealed class DecryptSession : IDisposable
    {
        private readonly DecryptingRecordStream _records;

        public DecryptSession(SdlbHeader header, DecryptingRecordStream records)
        {
            Header = header;
            _records = records;
        }

        public SdlbHeader Header { get; }

        public async Task<SdlbReadResult> CopyToAsync(Stream destination, CancellationToken ct)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // A 256 KiB (1 << 18 = 262144) buffer reused for pumping and for the trailing-data
            // probe.
            var buffer = new byte[1 << 18];
            long length = 0;
            try
            {
                if (Header.Compression == SdlbCompression.Zstd)
                {
                    // checkEndOfStream makes a cut-off frame throw; leaveOpen keeps _records
                    // usable for the probe after the frame.
                    await using var zstd = new DecompressionStream(_records, bufferSize: 0, checkEndOfStream: true, leaveOpen: true);
                    length = await PumpAsync(zstd, destination, hash, buffer, ct).ConfigureAwait(false);
                }
                else
                {
                    length = await PumpAsync(_records, destination, hash, buffer, ct).ConfigureAwait(false);
                }
                // Any record bytes left once the frame ends are extra payload; without compression
                // PumpAsync already drained to zero, so this read returns 0.
                if (await _records.ReadAsync(buffer, ct).ConfigureAwait(false) != 0)
                {
                    throw PackagingErrors.ChecksumMismatch("compressed data continues after the end of the Zstandard frame");
                }
            }
            catch (SdlException) { throw; }
            catch (Exception ex) when (ex is ZstdSharp.ZstdException or EndOfStreamException or InvalidDataException)
            {
                throw PackagingErrors.ChecksumMismatch("authenticated content could not be decompressed", ex);
            }

            // The checks run in this order: trailer present, compressed length, restored length,
            // then SHA-256.
            if (!_records.TrailerSeen) { throw PackagingErrors.Truncated("no trailer record"); }
            if (_records.DataBytes != _records.TrailerCompressedLength)
            {
                throw PackagingErrors.ChecksumMismatch($"payload length {_records.DataBytes} differs from trailer {_records.TrailerCompressedLength}");
            }
            if (length != _records.TrailerOriginalLength)
            {
                throw PackagingErrors.ChecksumMismatch($"original length {length} differs from trailer {_records.TrailerOriginalLength}");
            }
            var actual = hash.GetHashAndReset();
            // Compares the hash of the bytes written, not of the ciphertext.
            if (!CryptographicOperations.FixedTimeEquals(actual, _records.TrailerOriginalSha256))
            {
                throw PackagingErrors.ChecksumMismatch("SHA-256 of the restored content differs from the trailer");
            }
            // Flushed only after every check has passed, though earlier writes have already
            // reached the destination.
            await destination.FlushAsync(ct).ConfigureAwait(false);
            return new SdlbReadResult(Header, length, Convert.ToHexStringLower(actual));
        }

        public void Dispose() => _records.Dispose();

        /// <summary>
        /// Hashes and counts exactly what is written, so the returned length and digest describe
        /// the restored content.
        /// </summary>
        private static async Task<long> PumpAsync(Stream from, Stream to, IncrementalHash hash, byte[] buffer, CancellationToken ct)
        {
            long total = 0;
            int read;
            while ((read = await from.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await to.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;
            }
            return total;
        }
    }
}
