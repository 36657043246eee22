namespace VelleTor.Desktop.Services;

/// <summary>How the screens write times, sizes, durations and ids, in the interface culture.</summary>
public static class Formats
{
    /// <summary>What a missing value shows.</summary>
    public const string None = "–";

    /// <summary>A point in time in the machine's local time, short date and time.</summary>
    public static string LocalTime(DateTimeOffset? value)
        => value is { } at ? at.ToLocalTime().ToString("g", Ui.Culture) : None;

    /// <summary>A byte count in steps of 1024 (<c>512 B</c>, <c>1.5 GB</c>).</summary>
    public static string Size(long? bytes)
    {
        if (bytes is not { } count)
            return None;
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = count;
        var unit = 0;
        while (value >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }

        // Bytes are exact; larger units keep one decimal.
        return unit == 0
            ? string.Create(Ui.Culture, $"{count} {units[0]}")
            : string.Create(Ui.Culture, $"{value:0.#} {units[unit]}");
    }

    /// <summary>A run's length: seconds below a minute, then minutes, then hours and minutes.</summary>
    public static string Duration(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
            return None;
        if (value.TotalMinutes < 1)
            return string.Create(Ui.Culture, $"{Math.Max(0, (int)Math.Round(value.TotalSeconds))} s");
        if (value.TotalHours < 1)
            return string.Create(Ui.Culture, $"{(int)value.TotalMinutes} min {value.Seconds} s");
        return string.Create(Ui.Culture, $"{(int)value.TotalHours} h {value.Minutes} min");
    }

    /// <summary>The first eight characters of an id, enough to tell ids apart on screen.</summary>
    public static string ShortId(string? id)
        => string.IsNullOrWhiteSpace(id) ? None : id.Length <= 8 ? id : id[..8];
}
