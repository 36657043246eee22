using System.Buffers.Binary;
using System.Security.Cryptography;

namespace VelleTor.Backup.Packaging.Internal;

/// <summary>
/// Reads the records EncryptingRecordStream wrote and returns their payload, then 0 once the
/// trailer record has been read. A record that fails its tag is a checksum mismatch; a source
/// that ends before the trailer is truncated. The source is left open.
/// </summary>
internal sealed class DecryptingRecordStream : Stream
{
    private readonly Stream _source;
    private readonly AesGcm _aes;
    private readonly byte[] _baseNonce;
    private readonly byte[] _dataAad;
    private readonly byte[] _trailerAad;
    private readonly byte[] _plain;
    private readonly byte[] _record;
    private int _offset;
    private int _available;
    private long _index;

    /// <summary>The key is handed to AesGcm here, so the caller may zero its array right after.</summary>
    public DecryptingRecordStream(Stream source, byte[] fileKey, byte[] headerHash, byte[] baseNonce, int chunkSize)
    {
        _source = source;
        _aes = new AesGcm(fileKey, SdlbFormat.TagLength);
        _baseNonce = (byte[])baseNonce.Clone();
        _dataAad = SdlbFormat.RecordAad(headerHash, SdlbFormat.DataRecord);
        _trailerAad = SdlbFormat.RecordAad(headerHash, SdlbFormat.TrailerRecord);
        _plain = new byte[chunkSize];
        _record = new byte[chunkSize + SdlbFormat.TagLength];
    }

    public bool TrailerSeen { get; private set; }

    /// <summary>Payload bytes returned so far, before any decompression.</summary>
    public long DataBytes { get; private set; }

    public long TrailerCompressedLength { get; private set; }

    public long TrailerOriginalLength { get; private set; }

    public byte[] TrailerOriginalSha256 { get; private set; } = [];

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (_available == 0)
        {
            if (TrailerSeen || buffer.IsEmpty)
                return 0;
            await ReadRecordAsync(cancellationToken).ConfigureAwait(false);
        }

        int count = Math.Min(buffer.Length, _available);
        _plain.AsMemory(_offset, count).CopyTo(buffer);
        _offset += count;
        _available -= count;
        return count;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _aes.Dispose();
            CryptographicOperations.ZeroMemory(_plain);
        }
        base.Dispose(disposing);
    }

    private async Task ReadRecordAsync(CancellationToken ct)
    {
        var prefix = _record.AsMemory(0, SdlbFormat.RecordPrefixLength);
        if (await _source.ReadAtLeastAsync(prefix, prefix.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false) < prefix.Length)
            throw PackagingErrors.Truncated($"the file ends before record {_index} or the trailer");

        byte type = _record[0];
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(_record.AsSpan(1));
        bool trailer = type == SdlbFormat.TrailerRecord;
        // A data record holds 1..chunkSize bytes, the trailer exactly its fixed size; any other
        // prefix was altered.
        if (trailer ? length != SdlbFormat.TrailerLength : type != SdlbFormat.DataRecord || length == 0 || length > _plain.Length)
            throw PackagingErrors.ChecksumMismatch($"record {_index} has an invalid type {type} or length {length}");

        var sealedRecord = _record.AsMemory(0, (int)length + SdlbFormat.TagLength);
        if (await _source.ReadAtLeastAsync(sealedRecord, sealedRecord.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false) < sealedRecord.Length)
            throw PackagingErrors.Truncated($"the file ends inside record {_index}");

        Span<byte> nonce = stackalloc byte[12];
        SdlbFormat.RecordNonce(_baseNonce, _index, nonce);
        var plain = _plain.AsSpan(0, (int)length);
        try
        {
            _aes.Decrypt(nonce, sealedRecord.Span[..(int)length], sealedRecord.Span[(int)length..], plain, trailer ? _trailerAad : _dataAad);
        }
        catch (AuthenticationTagMismatchException ex)
        {
            throw PackagingErrors.ChecksumMismatch($"record {_index} failed authentication", ex);
        }
        _index++;

        if (!trailer)
        {
            DataBytes += length;
            _offset = 0;
            _available = (int)length;
            return;
        }

        TrailerCompressedLength = BinaryPrimitives.ReadInt64LittleEndian(plain);
        TrailerOriginalLength = BinaryPrimitives.ReadInt64LittleEndian(plain[8..]);
        TrailerOriginalSha256 = plain[16..SdlbFormat.TrailerLength].ToArray();
        TrailerSeen = true;
        // The trailer is the last record; bytes after it were appended to the package.
        if (await _source.ReadAsync(_record.AsMemory(0, 1), ct).ConfigureAwait(false) != 0)
            throw PackagingErrors.ChecksumMismatch("data follows the trailer record");
    }
}
