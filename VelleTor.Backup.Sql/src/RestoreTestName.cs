using System.Security.Cryptography;
using System.Text;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Name generation and guardrails for throw-away restore test databases. Only databases with the
/// reserved prefix pass <see cref="IsTestName"/> and <see cref="EnsureTestName"/>, which keeps a
/// misrouted command from touching real databases.
/// </summary>
public static class RestoreTestName
{
    /// <summary>Reserved prefix of every restore target database.</summary>
    public const string Prefix = "VelleTor_Test_";

    /// <summary>SQL Server's <c>nvarchar(128)</c> limit for <c>sys.databases.name</c>.</summary>
    public const int MaxLength = 128;

    private const string TimeFormat = "yyyyMMddHHmmss";
    private const int HashLength = 8;

    /// <summary>
    /// Composes <c>VelleTor_Test_</c> + <paramref name="databaseName"/> + <c>_</c> + time
    /// (<c>yyyyMMddHHmmss</c>), at most <see cref="MaxLength"/> characters; a too long
    /// <paramref name="databaseName"/> keeps its leading characters followed by <c>~</c> plus the
    /// first eight hex positions of its SHA-256, so two truncated names stay distinct. Other
    /// Unicode characters in <paramref name="databaseName"/> pass through unchanged.
    /// </summary>
    public static string Create(string databaseName, DateTime time)
    {
        ArgumentException.ThrowIfNullOrEmpty(databaseName);

        string stamp = time.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture);

        int budget = MaxLength - Prefix.Length - 1 - stamp.Length;

        string name = databaseName;

        if (name.Length > budget)
        {
            // Left-keeps budget minus the truncation marker and hash. A UTF-16 surrogate pair is never
            // cut in half, so no lone high surrogate is left behind.
            int keep = budget - 1 - HashLength;

            // If the last kept character is a high surrogate, its low half would be cut off, so
            // one fewer character is kept.
            if (char.IsHighSurrogate(name[keep - 1]))
            {
                keep--;
            }

            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(databaseName)))[..HashLength];
            name = name[..keep] + "~" + hash;
        }

        return $"{Prefix}{name}_{stamp}";
    }

    /// <summary>Whether <paramref name="name"/> is a valid restore target — starts with the reserved prefix, has more after it and fits <see cref="MaxLength"/>.</summary>
    public static bool IsTestName(string? name)
        => name is not null
            && name.Length > Prefix.Length
            && name.Length <= MaxLength
            && name.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Throws <see cref="ArgumentException"/> unless <paramref name="name"/> is a restore target — the guard in front of every destructive test action.</summary>
    public static void EnsureTestName(string name)
    {
        if (!IsTestName(name))
        {
            throw new ArgumentException($"'{name}' is not a restore-test database name (must start with '{Prefix}').", nameof(name));
        }
    }
}
