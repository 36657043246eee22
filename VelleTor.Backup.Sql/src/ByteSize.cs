/*
 * Divides a byte count by 1024 until it falls below 1024 or reaches TB, then prints it with
 * invariant culture.
 */
using System.Globalization;

namespace VelleTor.Backup.Sql;

/// <summary>Human-readable byte counts (<c>512 B</c>, <c>1.5 GB</c>) for messages.</summary>
public static class ByteSize
{
    public static string Format(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];

        double value = bytes;
        int unit = 0;

        // Example: 1536 takes one pass to 1.5, giving "1.5 KB".
        while (value >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }

        // Counts below 1024 print the exact integer with no decimal.
        if (unit == 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bytes} B");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{value:0.0} {units[unit]}");
    }
}
