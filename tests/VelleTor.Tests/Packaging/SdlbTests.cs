/*
 * Checks the .sdlb package format. SdlbWriter encrypts a .bak payload under a MasterKey, with
 * optional Zstd compression, in 4096-byte chunks, and SdlbReader reads the header, verifies the
 * package and decrypts it. The tests cover a round trip under both compression settings, the error
 * codes for a wrong key, a changed byte and a cut file, and a recovery key typed with lookalike
 * characters.
 */
using VelleTor.Backup.Packaging;
using VelleTor.Core;

namespace VelleTor.Tests.Packaging;

public sealed class SdlbTests
{
    private static readonly SdlbMetadata Meta = new() { Database = "Sales", BackupType = "FULL", OriginalFileName = "Sales.bak" };

    /// <summary>A .bak-like payload: 300 KB of repeating pages, so Zstd has something to shrink.</summary>
    private static byte[] Bak()
    {
        var data = new byte[300_000];
        for (int i = 0; i < data.Length; i++)
            data[i] = (byte)(i % 8192 < 100 ? i * 7 : i % 13);
        return data;
    }

    private static async Task<byte[]> WriteAsync(MasterKey key, byte[] bak, SdlbCompression compression = SdlbCompression.Zstd)
    {
        using var output = new MemoryStream();
        await SdlbWriter.WriteAsync(new MemoryStream(bak), output, key, Meta,
            new SdlbWriteOptions { Compression = compression, ChunkSize = 4096 });
        return output.ToArray();
    }

    [Theory]
    [InlineData(SdlbCompression.None)]
    [InlineData(SdlbCompression.Zstd)]
    public async Task WriteThenVerifyAndDecrypt_GivesTheOriginal(SdlbCompression compression)
    {
        using var key = MasterKey.Generate();
        var bak = Bak();
        var sdlb = await WriteAsync(key, bak, compression);

        var header = await SdlbReader.ReadHeaderAsync(new MemoryStream(sdlb));
        Assert.Equal(key.KeyId, header.KeyId);
        Assert.Equal("Sales", header.Metadata.Database);
        await SdlbReader.VerifyAsync(new MemoryStream(sdlb), key);
        using var restored = new MemoryStream();
        var result = await SdlbReader.DecryptAsync(new MemoryStream(sdlb), restored, key);
        Assert.Equal(bak, restored.ToArray());
        Assert.Equal(bak.Length, result.OriginalLength);
    }

    [Fact]
    public async Task OtherKey_IsWrongKey()
    {
        using var key = MasterKey.Generate();
        using var other = MasterKey.Generate();
        var sdlb = await WriteAsync(key, Bak());
        var ex = await Assert.ThrowsAsync<SdlException>(() => SdlbReader.VerifyAsync(new MemoryStream(sdlb), other));
        Assert.Equal(PackagingMessages.WrongKey, ex.UserMessage.Code);
    }

    [Fact]
    public async Task ChangedByte_IsChecksumMismatch_AndCutFile_IsTruncated()
    {
        using var key = MasterKey.Generate();
        var sdlb = await WriteAsync(key, Bak());

        var changed = (byte[])sdlb.Clone();
        // Flipping the lowest bit of the byte 100 from the end changes the stored data without
        // changing the length, which must read as a checksum mismatch rather than truncation.
        changed[^100] ^= 1;
        var ex = await Assert.ThrowsAsync<SdlException>(() => SdlbReader.VerifyAsync(new MemoryStream(changed), key));
        Assert.Equal(PackagingMessages.ChecksumMismatch, ex.UserMessage.Code);

        // Cutting the last 10 bytes must be reported as Truncated.
        ex = await Assert.ThrowsAsync<SdlException>(() => SdlbReader.VerifyAsync(new MemoryStream(sdlb[..^10]), key));
        Assert.Equal(PackagingMessages.Truncated, ex.UserMessage.Code);
    }

    [Fact]
    public void RecoveryKey_TypedWithLookalikes_GivesTheSameKey()
    {
        using var key = MasterKey.Generate();
        // Lowercasing, swapping 0 for O and 1 for l, and turning dashes into spaces copies
        // careless typing; FromRecoveryKey must still give the same key bytes.
        string typed = key.ToRecoveryKey().Reveal().ToLowerInvariant().Replace('0', 'O').Replace('1', 'l').Replace("-", " ");
        using var back = MasterKey.FromRecoveryKey(typed);
        Assert.Equal(key.ToBase64().Reveal(), back.ToBase64().Reveal());
        Assert.Equal(key.KeyId, MasterKey.FromBase64(key.ToBase64()).KeyId);
    }
}
