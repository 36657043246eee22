using Cronos;

namespace VelleTor.Modules.Backup;

/// <summary>
/// How much room a backup's own schedule leaves: the longest stretch from one
/// occurrence to the next.
/// </summary>
public static class ScheduleGap
{
    /// <summary>
    /// How many upcoming occurrences are sampled for the step.
    /// </summary>
    private const int SampledOccurrences = 64;

    /// <summary>
    /// The longest time between two consecutive occurrences of <paramref name="cron"/>
    /// after <paramref name="from"/>, in <paramref name="zone"/>; <see langword="null"/>
    /// when the expression is invalid or fires at most once in the horizon searched.
    /// </summary>
    public static TimeSpan? Longest(string cron, TimeZoneInfo zone, DateTimeOffset from)
    {
        if (!ScheduleSpec.IsValidCron(cron))
        {
            return null;
        }

        // The ten-year horizon lets sparse schedules such as a monthly day 31 still yield two
        // occurrences; at most 64 are taken, so gaps further out are not seen.
        List<DateTimeOffset> upcoming = [.. CronExpression.Parse(cron)
            .GetOccurrences(from, from.AddYears(10), zone, fromInclusive: false, toInclusive: true).Take(SampledOccurrences)];
        if (upcoming.Count < 2)
        {
            return null;
        }

        TimeSpan longest = TimeSpan.Zero;
        for (int i = 1; i < upcoming.Count; i++)
        {
            // Each gap is measured in absolute time, so a daily run spanning a daylight-saving
            // change can come out as 23 or 25 hours.
            TimeSpan gap = upcoming[i] - upcoming[i - 1];
            if (gap > longest)
            {
                longest = gap;
            }
        }

        return longest;
    }
}
