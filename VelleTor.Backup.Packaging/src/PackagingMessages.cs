using System.Resources;

namespace VelleTor.Backup.Packaging;

/// <summary>Localized message keys for writing and reading .sdlb packages.</summary>
public static class PackagingMessages
{
    /// <summary>
    /// The codes this library raises. The CLI's decrypt command also raises PKG-1005 and PKG-1013
    /// by their codes.
    /// </summary>
    public const string HeaderDamaged = "PKG-1001";
    public const string WrongKey = "PKG-1005";
    public const string ChecksumMismatch = "PKG-1006";
    public const string Truncated = "PKG-1007";
    public const string RecoveryKeyInvalid = "PKG-1010";
    public const string MasterKeyInvalid = "PKG-1011";

    /// <summary>Common prefix shared by every code in this class.</summary>
    public const string Prefix = "PKG";

    /// <summary>Resource manager for localized packaging texts.</summary>
    public static readonly ResourceManager Resources = new(
        "VelleTor.Backup.Packaging.Resources.PackagingMessages",
        typeof(PackagingMessages).Assembly);
}
