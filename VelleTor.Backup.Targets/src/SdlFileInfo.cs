using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace VelleTor.Backup.Targets;

/// <summary>
/// The information a <c>.sdlb</c> file name carries, and nothing the file itself carries.
/// </summary>
/// <param name="Type">How the file was taken — see <see cref="BackupFileType"/>.</param>
/// <param name="CreatedUtc">When the file was written. Held as an instant, whatever its original offset.</param>
public sealed record SdlFileInfo(
    string Server,
    string Database,
    BackupFileType Type,
    DateTimeOffset CreatedUtc)
{
    /// <summary>The upload-ready name, as <see cref="SdlFileName.Format"/> builds it.</summary>
    public string FileName => SdlFileName.Format(Server, Database, Type, CreatedUtc);
}

/// <summary>
/// The <c>.sdlb</c> file-name scheme: building it, recognising it, and taking it apart again.
/// </summary>
/// <remarks>
/// The names must round-trip: <see cref="TryParse"/> must give back exactly what
/// <see cref="Format"/> was given. Server and database names are therefore escaped by
/// <see cref="Encode"/>: a backslash, as in a named instance, is written as <c>$</c>, and every
/// character that <see cref="MustEscape"/> names — among them the <c>_</c> separator — is written as
/// <c>~</c> followed by its four hexadecimal digits.
/// </remarks>
public static class SdlFileName
{
    /// <summary>The text every VelleTor backup file name begins with.</summary>
    public const string Prefix = "SDL_";

    /// <summary>The extension every VelleTor backup file ends with.</summary>
    public const string Extension = ".sdlb";

    /// <summary>
    /// The longest name the scheme produces or accepts. <see cref="Format"/> refuses a longer name.
    /// </summary>
    public const int MaxLength = 246;

    /// <summary>
    /// The timestamp, zero-padded throughout so that name order and timeline order agree even
    /// where a target lists its files lexically.
    /// </summary>
    private const string TimestampFormat = "yyyyMMdd'T'HHmmss'Z'";

    /// <summary>Builds the name of the <c>.sdlb</c> file for a server's database.</summary>
    /// <param name="createdUtc">
    /// When the file was written. Written in UTC and to the second; the scheme has no fraction.
    /// </param>
    /// <exception cref="ArgumentException">
    /// The name would be longer than <see cref="MaxLength"/>. The refusal names the cause, because
    /// the fix (a shorter database name) is the caller's to make.
    /// </exception>
    public static string Format(string server, string database, BackupFileType type, DateTimeOffset createdUtc)
    {
        ArgumentException.ThrowIfNullOrEmpty(server);
        ArgumentException.ThrowIfNullOrEmpty(database);
        if (!Enum.IsDefined(type))
        {
            throw new ArgumentOutOfRangeException(nameof(type));
        }

        // Only whole seconds are written, so a fraction in createdUtc is dropped and a parsed name
        // gives back the second it fell in.
        var timestamp = createdUtc.UtcDateTime.ToString(TimestampFormat, Invariant);
        // With no escaping, a server "A_B" would read back as two parts; encoded, "A_B" becomes
        // "A~005FB" and the split on '_' still yields exactly four parts.
        var name = $"{Prefix}{Encode(server)}_{Encode(database)}_{TypeToken(type)}_{timestamp}{Extension}";

        // The length is checked after encoding, so each escaped character counts as five: a name
        // of ten underscores adds fifty characters.
        if (name.Length > MaxLength)
        {
            throw new ArgumentException(
                $"Backup file name would be {name.Length} characters, longer than the {MaxLength} " +
                "allowed; shorten the database name.",
                nameof(database));
        }

        return name;
    }

    /// <summary>
    /// Recognises a <c>.sdlb</c> name, giving back what it says. Anything else — a name of another
    /// tool's, a malformed timestamp, a timestamp that does not round-trip, a length or character
    /// the scheme does not produce — is not one and is left alone.
    /// </summary>
    public static bool TryParse([NotNullWhen(true)] string? fileName, [NotNullWhen(true)] out SdlFileInfo? info)
    {
        info = null;

        // Format refuses a name longer than MaxLength, so a longer one is not one of ours.
        if (string.IsNullOrEmpty(fileName) || fileName.Length > MaxLength ||
            !fileName.StartsWith(Prefix, StringComparison.Ordinal) ||
            !fileName.EndsWith(Extension, StringComparison.Ordinal))
        {
            return false;
        }

        // The prefix and extension were matched ordinally above, so slicing them off leaves only
        // server, database, type and timestamp.
        var body = fileName[Prefix.Length..^Extension.Length];
        var parts = body.Split('_');

        // Exactly three separators: server_database_TYPE_timestamp.
        if (parts is not [var server, var database, var typeToken, var timestamp])
        {
            return false;
        }

        // Decoding first refuses a malformed escape or a character that should have been escaped.
        if (!TryDecode(server, out var serverName) || !TryDecode(database, out var databaseName))
        {
            return false;
        }

        // A lower-case or unknown token is refused here rather than mapped, because Format only
        // ever writes these three.
        var type = typeToken switch
        {
            "FULL" => BackupFileType.Full,
            "DIFF" => BackupFileType.Diff,
            "LOG" => BackupFileType.Log,
            _ => (BackupFileType?)null,
        };
        if (type is not BackupFileType fileType)
        {
            return false;
        }

        // AssumeUniversal with AdjustToUniversal: the timestamp is read as UTC, never as the
        // machine's zone.
        if (!DateTime.TryParseExact(
            timestamp, TimestampFormat, Invariant,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var created))
        {
            return false;
        }

        var parsed = new SdlFileInfo(serverName, databaseName, fileType, new DateTimeOffset(created, TimeSpan.Zero));

        // Round-trip is the whole of the scheme's contract, so it is checked rather than trusted:
        // anything a lenient parse accepted that the writer could not have produced is refused here.
        string rebuilt;
        // Format throws on an over-long result; a name that decodes into one is simply not ours,
        // so the throw becomes a refusal.
        try
        {
            rebuilt = parsed.FileName;
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Ordinal comparison rejects spellings the decoder accepts but Encode never writes, such
        // as lower-case hex digits in "~005f".
        if (!string.Equals(rebuilt, fileName, StringComparison.Ordinal))
        {
            return false;
        }

        info = parsed;
        return true;
    }

    /// <summary>
    /// Like <see cref="TryParse"/>, but throws on a name that is not one.
    /// </summary>
    /// <exception cref="FormatException">
    /// The name is not a <c>.sdlb</c> file name, or does not round-trip through <see cref="Format"/>.
    /// </exception>
    public static SdlFileInfo Parse(string fileName)
        => TryParse(fileName, out var info)
            ? info
            : throw new FormatException("Not a VelleTor backup file name.");

    internal static string TypeToken(BackupFileType type) => type switch
    {
        BackupFileType.Full => "FULL",
        BackupFileType.Diff => "DIFF",
        BackupFileType.Log => "LOG",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// Writes a backslash as <c>$</c>, and each character <see cref="MustEscape"/> names as
    /// <c>~</c> followed by its four hexadecimal digits.
    /// </summary>
    internal static string Encode(string value)
    {
        var result = new StringBuilder(value.Length + 8);
        foreach (var c in value)
        {
            if (c == '\\')
            {
                result.Append('$');
            }
            else if (MustEscape(c))
            {
                // Four digits cover every UTF-16 code unit, so each escape is always exactly five
                // characters, as TryDecode expects.
                result.Append('~').Append(((int)c).ToString("X4", Invariant));
            }
            else
            {
                result.Append(c);
            }
        }

        return result.ToString();
    }

    private static bool TryDecode(string encoded, [NotNullWhen(true)] out string? value)
    {
        value = null;
        // An empty part came from two adjacent separators; Format rejects empty names, so no
        // produced name has one.
        if (encoded.Length == 0)
        {
            return false;
        }

        var result = new StringBuilder(encoded.Length);
        for (var i = 0; i < encoded.Length; i++)
        {
            var c = encoded[i];
            if (c == '$')
            {
                result.Append('\\');
            }
            else if (c == '~')
            {
                // The escape needs '~' plus four digits: at position i this reaches i + 4, so i +
                // 5 must not pass the length.
                if (i + 5 > encoded.Length)
                {
                    return false;
                }

                // AllowHexSpecifier accepts only hex digits, so a sign or space inside the four
                // characters fails the parse.
                if (!int.TryParse(encoded.AsSpan(i + 1, 4), NumberStyles.AllowHexSpecifier, Invariant, out var code))
                {
                    return false;
                }

                result.Append((char)code);
                // The loop's own increment then steps past the last hex digit.
                i += 4;
            }
            else
            {
                // A raw character the encoder would have escaped means some other writer made the
                // name, so it is refused.
                if (MustEscape(c))
                {
                    return false;
                }

                result.Append(c);
            }
        }

        value = result.ToString();
        return true;
    }

    /// <summary>
    /// What must not appear unescaped: the name's separator, the escape characters, what Windows
    /// cannot hold in a name, control characters and surrogate halves.
    /// </summary>
    private static bool MustEscape(char c)
        => c is '"' or '$' or '%' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '_' or '|' or '~'
            || char.IsControl(c)
            || char.IsSurrogate(c);

    /// <summary>
    /// Invariant culture keeps digits and hex the same on every machine; a culture-dependent name
    /// would not round-trip.
    /// </summary>
    private static IFormatProvider Invariant => System.Globalization.CultureInfo.InvariantCulture;
}
