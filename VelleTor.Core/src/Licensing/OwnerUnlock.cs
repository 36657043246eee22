using System.Text;

namespace VelleTor.Core.Licensing;

/// <summary>Owner-license (testing aid): a marker file that unlocks the backup +
/// analysis modules when it holds the owner account.</summary>
public static class OwnerUnlock
{
    /// <summary>The owner account; besides the marker file it is the unlock's
    /// identity. Case-insensitive, no other account matches.</summary>
    public const string Email = "owner@mail.example";

    public const string FileName = ".owner-unlock";

    /// <summary>An unreadable file is no unlock. Case-insensitive: the user writes the
    /// account's own email.</summary>
    public static bool IsActive(string root)
    {
        // Only I/O, access and path-argument failures count as "not active"; other exceptions
        // propagate.
        try
        {
            // Trim lets a trailing newline or spaces from a hand-edited file still match.
            string f = Path.Combine(root, FileName);
            return File.Exists(f)
                && string.Equals(File.ReadAllText(f, Encoding.UTF8).Trim(), Email,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>What you write IS the unlock; nothing else appears.</summary>
    public static bool Enable(string root)
    {
        try
        {
            // Makes sure the root exists; nothing happens if it is already there.
            Directory.CreateDirectory(root);
            // Writes exactly the account with no newline, so IsActive matches it after Trim.
            AtomicFile.WriteAllBytes(
                Path.Combine(root, FileName), Encoding.UTF8.GetBytes(Email));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Silent either way: a missing file or a failed delete returns nothing and throws none of the
    /// caught kinds.
    /// </summary>
    public static void Disable(string root)
    {
        try
        {
            string f = Path.Combine(root, FileName);
            if (File.Exists(f))
            {
                File.Delete(f);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    private static readonly DateTimeOffset FarFuture =
        new(2099, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A fixed far-future expiry, verified as of the given moment, with the license id "OWNER".
    /// </summary>
    public static LicenseState FullState(DateTimeOffset now) => new()
    {
        Plan = PlanType.Bundle,
        Modules = ["backup", "analysis"],
        ExpiresAt = FarFuture,
        Source = LicenseSource.Key,
        LastVerifiedAt = now,
        Status = LicenseStatus.Active,
        LicenseId = "OWNER"
    };
}
