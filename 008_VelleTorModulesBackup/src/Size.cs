using System.Globalization;

namespace VelleTor.Modules.Backup;

/// <summary>Human-readable byte counts (<c>512 B</c>, <c>1.5 GB</c>) for run log lines and messages.</summary>
internal static class Size
{
    /// <summary>
    /// Steps in units of 1024 up to TB; below 1 KB the exact byte count is shown.
    /// </summary>
    public static string Format(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];

        double value = bytes;
        int unit = 0;
        while (value >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }

        return unit == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{bytes} B")
            : string.Create(CultureInfo.InvariantCulture, $"{value:0.0} {units[unit]}");
    }
}
