using System.Text;
using VelleTor.Core.Localization;

namespace VelleTor.Core.Licensing;

/// <summary>A short license key: 24 alphabet symbols followed by one check symbol.</summary>
public static class ShortLicenseKey
{
    /// <summary>No I/L/O; 25 = 24 symbols + 1 check.</summary>
    public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// The alphabet has 31 symbols, so check symbols are taken modulo 31.
    /// </summary>
    public const int Length = 25;

    /// <summary>Uppercase, whitespace and separators (<c>-</c>) are stripped.</summary>
    public static string Normalize(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var sb = new StringBuilder(input.Length);
        foreach (char c in input)
        {
            // Only dashes and whitespace are dropped. Any other stray character is kept and then
            // rejected by IsValid.
            if (c is '-' || char.IsWhiteSpace(c))
            {
                continue;
            }
            // Invariant uppercase, so lowercase input matches whatever the current culture is.
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>A short key is alphabet-only text — never the long form, which contains
    /// dots and dashes and can be far past forty symbols; the input is classified by its
    /// form, so a long key is not mistaken for a short one.</summary>
    public static bool IsShortForm(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A dot marks the long form. Otherwise anything up to 40 symbols after normalizing counts
        // as short, e.g. a 25-symbol key written with dashes.
        return !input.Contains('.', StringComparison.Ordinal)
            && Normalize(input).Length <= 40;
    }

    /// <summary>Length, alphabet and check symbol — no key needed (local format check).</summary>
    public static bool IsValid(string normalized)
    {
        ArgumentNullException.ThrowIfNull(normalized);
        // The length check comes first, so index 24 exists and CheckSymbol gets exactly 24
        // symbols.
        if (normalized.Length != Length)
        {
            return false;
        }
        foreach (char c in normalized)
        {
            // The alphabet check comes before CheckSymbol, so IsValid returns false instead of
            // throwing.
            if (Alphabet.Contains(c, StringComparison.Ordinal) is false)
            {
                return false;
            }
        }
        return normalized[24] == CheckSymbol(normalized.AsSpan(0, 24));
    }

    /// <summary>Modulo the alphabet's length, weights 1..24 from the left; unknown symbol
    /// is a fault (<see cref="ArgumentException"/>).</summary>
    public static char CheckSymbol(ReadOnlySpan<char> body)
    {
        if (body.Length != 24)
        {
            throw new ArgumentException("The body has 24 symbols.", nameof(body));
        }
        int sum = 0;
        for (int i = 0; i < body.Length; i++)
        {
            int value = Alphabet.IndexOf(body[i], StringComparison.Ordinal);
            if (value < 0)
            {
                throw new ArgumentException("A symbol is not in the alphabet.", nameof(body));
            }
            // At most 30 × (1+…+24) = 9000, far from overflow. Example: 23 A's then B gives 24 × 1
            // = 24, and Alphabet[24] is '3'.
            sum += (i + 1) * value;
        }
        return Alphabet[sum % Alphabet.Length];
    }

    /// <summary>Normalizes, then format check; a departure is a coded fail
    /// (<see cref="SdlException"/> LIC-1010).</summary>
    public static string Require(string input)
    {
        // Null is treated as empty, so it fails with LIC-1010 rather than ArgumentNullException.
        string normalized = Normalize(input ?? string.Empty);
        if (!IsValid(normalized))
        {
            throw new SdlException(
                new LocalizedMessage("LIC-1010"),
                "The license key failed the local check (length, symbol or check symbol).");
        }
        return normalized;
    }
}
