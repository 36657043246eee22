using System.Globalization;

namespace VelleTor.Core;

/// <summary>Short durations for run log lines: <c>850 ms</c>, <c>42 s</c>, <c>3 min 05 s</c>, <c>2 h 07 min</c>.</summary>
public static class DurationText
{
    /// <summary>
    /// Below a second in milliseconds, below a minute in whole seconds, then minutes and
    /// seconds, and from an hour on hours and minutes; a negative span counts as zero.
    /// </summary>
    public static string Format(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
            duration = TimeSpan.Zero;

        CultureInfo invariant = CultureInfo.InvariantCulture;
        if (duration < TimeSpan.FromSeconds(1))
            return string.Create(invariant, $"{(int)duration.TotalMilliseconds} ms");
        if (duration < TimeSpan.FromMinutes(1))
            return string.Create(invariant, $"{(int)duration.TotalSeconds} s");
        if (duration < TimeSpan.FromHours(1))
            return string.Create(invariant, $"{(int)duration.TotalMinutes} min {duration.Seconds:00} s");
        return string.Create(invariant, $"{(int)duration.TotalHours} h {duration.Minutes:00} min");
    }
}
