using System.Security.Cryptography;
using System.Text;
using VelleTor.Core;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Packaging;

/// <summary>
/// The 32-byte backup master key. Stored in the vault as base64 under backup.masterKey and handed
/// to the user once as a recovery key. Its public id is the first 8 bytes of its SHA-256, shown as
/// 16 upper-case hex digits.
/// </summary>
public sealed class MasterKey : IDisposable
{
    public const int Length = 32;
    public const int KeyIdLength = 8;

    /// <summary>
    /// Crockford base32: no I, L, O or U, so a typed O reads as 0 and I or L as 1, as the desktop
    /// folds them.
    /// </summary>
    private const string RecoveryAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int RecoveryGroup = 4;
    private const int RecoverySymbols = (Length * 8 + 4) / 5;

    // Pinned so the garbage collector never leaves a moved copy of the key behind Dispose.
    private readonly byte[] _bytes = GC.AllocateUninitializedArray<byte>(Length, pinned: true);
    private readonly byte[] _keyId;
    private bool _disposed;

    private MasterKey(ReadOnlySpan<byte> bytes)
    {
        bytes.CopyTo(_bytes);
        _keyId = SHA256.HashData(_bytes)[..KeyIdLength];
        KeyId = FormatKeyId(_keyId);
    }

    public ReadOnlySpan<byte> Bytes
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _bytes;
        }
    }

    public ReadOnlySpan<byte> KeyIdBytes => _keyId;

    public string KeyId { get; }

    public static MasterKey Generate()
    {
        Span<byte> bytes = stackalloc byte[Length];
        RandomNumberGenerator.Fill(bytes);
        var key = new MasterKey(bytes);
        CryptographicOperations.ZeroMemory(bytes);
        return key;
    }

    /// <summary>Reads the vault form; anything but 32 bytes of base64 is PKG-1011.</summary>
    public static MasterKey FromBase64(Secret secret)
    {
        ArgumentNullException.ThrowIfNull(secret);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(secret.Reveal().Trim()); }
        catch (FormatException ex) { throw Invalid(PackagingMessages.MasterKeyInvalid, "stored master key is not base64", ex); }
        try
        {
            if (bytes.Length != Length)
                throw Invalid(PackagingMessages.MasterKeyInvalid, $"stored master key has {bytes.Length} bytes instead of {Length}", null);
            return new MasterKey(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Reads the recovery key as typed: dashes and blanks are skipped, case is ignored, O counts as
    /// 0 and I or L as 1. Anything else outside the alphabet, or a wrong length, is PKG-1010.
    /// </summary>
    public static MasterKey FromRecoveryKey(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var bytes = new byte[Length];
        try
        {
            int bits = 0, value = 0, count = 0, symbols = 0;
            foreach (char raw in text)
            {
                if (raw is '-' or ' ' or '\t')
                    continue;
                char c = raw switch
                {
                    'O' or 'o' => '0',
                    'I' or 'L' or 'l' or 'i' or 'İ' or 'ı' => '1',
                    _ => char.ToUpperInvariant(raw),
                };
                int digit = RecoveryAlphabet.IndexOf(c);
                if (digit < 0)
                    throw Invalid(PackagingMessages.RecoveryKeyInvalid, "recovery key holds a character outside the alphabet", null);
                symbols++;
                value = (value << 5) | digit;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    if (count < Length)
                        bytes[count] = (byte)(value >> bits);
                    count++;
                    value &= (1 << bits) - 1;
                }
            }
            if (symbols != RecoverySymbols)
                throw Invalid(PackagingMessages.RecoveryKeyInvalid, $"recovery key has {symbols} symbols instead of {RecoverySymbols}", null);
            return new MasterKey(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public Secret ToBase64() => new(Convert.ToBase64String(Bytes));

    /// <summary>52 symbols of Crockford base32 in groups of four, e.g. 7QX2-…-K4M0.</summary>
    public Secret ToRecoveryKey()
    {
        var bytes = Bytes;
        var text = new StringBuilder(RecoverySymbols + RecoverySymbols / RecoveryGroup);
        int bits = 0, value = 0, symbols = 0;
        for (int i = 0; i < bytes.Length || bits > 0; i++)
        {
            if (i < bytes.Length)
            {
                value = (value << 8) | bytes[i];
                bits += 8;
            }
            else
            {
                // The last symbol is padded with zero bits: 256 bits fill 51 symbols and one bit.
                value <<= 5 - bits;
                bits = 5;
            }
            while (bits >= 5)
            {
                bits -= 5;
                if (symbols > 0 && symbols % RecoveryGroup == 0)
                    text.Append('-');
                text.Append(RecoveryAlphabet[(value >> bits) & 31]);
                symbols++;
            }
            value &= (1 << bits) - 1;
        }
        return new Secret(text.ToString());
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_bytes);
        _disposed = true;
    }

    /// <summary>The string form of a key id; the header shows a package's id in the same form.</summary>
    internal static string FormatKeyId(ReadOnlySpan<byte> keyId) => Convert.ToHexString(keyId);

    private static SdlException Invalid(string code, string detail, Exception? inner)
        => new(new LocalizedMessage(code), "Master key rejected: " + detail, inner);
}
