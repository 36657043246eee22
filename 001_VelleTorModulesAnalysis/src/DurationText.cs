using System.Globalization;

namespace VelleTor.Modules.Analysis;

/// <summary>Durations for log lines, culture-neutral: hours, minutes and seconds as <c>h:mm:ss</c>.</summary>
internal static class DurationText
{
    public static string Format(TimeSpan value) =>
        ((int)value.TotalHours).ToString(CultureInfo.InvariantCulture) + value.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
}
