using VelleTor.Core;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Packaging;

/// <summary>Builds the exceptions raised while reading a package; each carries a PKG code for the user.</summary>
public static class PackagingErrors
{
    /// <summary>The package names a key id other than the one of the given key.</summary>
    public static SdlException WrongKey(string fileKeyId, string givenKeyId)
        => new(new LocalizedMessage(PackagingMessages.WrongKey, fileKeyId, givenKeyId),
            $"The package was sealed with key {fileKeyId}, the given key is {givenKeyId}.");

    public static SdlException HeaderDamaged(string detail, Exception? inner = null)
        => new(new LocalizedMessage(PackagingMessages.HeaderDamaged), "Package header is damaged: " + detail, inner);

    public static SdlException ChecksumMismatch(string detail, Exception? inner = null)
        => new(new LocalizedMessage(PackagingMessages.ChecksumMismatch), "Package content failed verification: " + detail, inner);

    public static SdlException Truncated(string detail)
        => new(new LocalizedMessage(PackagingMessages.Truncated), "Package is incomplete: " + detail);
}
