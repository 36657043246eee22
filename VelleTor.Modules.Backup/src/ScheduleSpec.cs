using System.Globalization;

namespace VelleTor.Modules.Backup;

/// <summary>
/// A schedule the backup module can edit in the wizard. Only a fixed set of
/// shapes is representable: the wizard never has to round-trip an arbitrary
/// cron expression it does not understand.
/// </summary>
public enum SchedulePattern
{
    Daily,
    Weekly,
    Monthly,
    EveryMinutes,
    EveryHours,
}

/// <summary>
/// The wizard's scheduling model. <see cref="ToCron"/> emits the standard
/// five-field form; the spec itself is the source of truth so the wizard can
/// show the schedule back instead of an opaque expression.
/// </summary>
public sealed record ScheduleSpec
{
    /// <summary>The highest day offered for a monthly schedule.</summary>
    public const int MaxDayOfMonth = 28;

    /// <summary>
    /// The reserved <see cref="DayOfMonth"/> value meaning the last day of the month,
    /// which the standard five-field form spells as the day-of-month "L".
    /// </summary>
    public const int LastDayOfMonth = 0;

    /// <summary>The minute interval steps the selectors offer.</summary>
    public static IReadOnlyList<int> MinuteIntervals { get; } = [1, 2, 3, 4, 5, 6, 10, 12, 15, 20, 30];

    /// <summary>The hour interval steps the selectors offer.</summary>
    public static IReadOnlyList<int> HourIntervals { get; } = [1, 2, 3, 4, 6, 8, 12];

    private readonly SchedulePattern pattern;
    private readonly TimeOnly time;
    private readonly IReadOnlyList<DayOfWeek> days;
    private readonly int dayOfMonth;
    private readonly int interval;

    public ScheduleSpec()
    {
        // 02:00 is the time a spec gets when no Time is given, so Daily or Weekly without a time
        // runs at two in the morning.
        time = new TimeOnly(2, 0);
        days = Array.Empty<DayOfWeek>();
        // Day 1 rather than 0, because 0 is LastDayOfMonth and would turn a default monthly spec
        // into an "L" schedule.
        dayOfMonth = 1;
        interval = 1;
    }

    /// <summary>
    /// Gets a value indicating which shape the schedule takes.
    /// </summary>
    public required SchedulePattern Pattern { get => this.pattern; init => this.pattern = value; }

    /// <summary>
    /// The time of day for daily, weekly and monthly schedules; the minute offset for
    /// hourly ones.
    /// </summary>
    public TimeOnly Time { get => this.time; init => this.time = value; }

    /// <summary>
    /// The weekdays a weekly schedule fires on; other schedules ignore them.
    /// </summary>
    public IReadOnlyList<DayOfWeek> Days { get => this.days; init => this.days = value; }

    /// <summary>
    /// The day of the month a monthly schedule fires on; unused otherwise.
    /// <see cref="LastDayOfMonth"/> for day "L", the last day of the month.
    /// </summary>
    public int DayOfMonth { get => this.dayOfMonth; init => this.dayOfMonth = value; }

    /// <summary>The minute or hour interval of a recurring schedule; unused otherwise.</summary>
    public int Interval { get => this.interval; init => this.interval = value; }

    /// <summary>A schedule that fires once a day at <paramref name="time"/>.</summary>
    public static ScheduleSpec Daily(TimeOnly time) => new() { Pattern = SchedulePattern.Daily, Time = time };

    /// <summary>
    /// A schedule that fires at <paramref name="time"/> on each of <paramref name="days"/>.
    /// Duplicate days are dropped and the set is ordered Sunday first, so equal schedules
    /// render the same. An empty or full set is every day and is rendered — and
    /// read back by <see cref="TryParse"/> — as plain <see cref="Daily"/>; a spec therefore
    /// never carries <see cref="SchedulePattern.Weekly"/> together with every weekday, the
    /// one combination that would not survive that round trip.
    /// </summary>
    public static ScheduleSpec Weekly(IEnumerable<DayOfWeek> days, TimeOnly time)
    {
        // Days are deduplicated and ordered here so two specs built from the same days in
        // different orders carry equal lists.
        List<DayOfWeek> distinct = [.. days.Distinct().OrderBy(d => (int)d)];
        return distinct.Count is 0 or 7
            ? Daily(time)
            : new() { Pattern = SchedulePattern.Weekly, Time = time, Days = distinct };
    }

    /// <summary>
    /// A schedule that fires at <paramref name="time"/> on <paramref name="dayOfMonth"/>,
    /// or on the last day of each month when that day is <see cref="LastDayOfMonth"/>.
    /// </summary>
    public static ScheduleSpec Monthly(int dayOfMonth, TimeOnly time) =>
        new() { Pattern = SchedulePattern.Monthly, Time = time, DayOfMonth = dayOfMonth };

    /// <summary>A schedule that fires every <paramref name="interval"/> minutes.</summary>
    public static ScheduleSpec EveryMinutes(int interval) =>
        new() { Pattern = SchedulePattern.EveryMinutes, Interval = interval };

    /// <summary>A schedule that fires every <paramref name="interval"/> hours, at <paramref name="minute"/>.</summary>
    public static ScheduleSpec EveryHours(int interval, int minute = 0) =>
        new() { Pattern = SchedulePattern.EveryHours, Interval = interval, Time = new TimeOnly(0, minute) };

    /// <summary>The standard five-field cron expression for this schedule, invariant-cultured.</summary>
    public string ToCron()
    {
        CultureInfo invariant = CultureInfo.InvariantCulture;
        switch (this.Pattern)
        {
            case SchedulePattern.Daily:
                return string.Create(invariant, $"{this.Time.Minute} {this.Time.Hour} * * *");
            case SchedulePattern.Weekly:
            {
                // Days are deduplicated and ordered again because the Days initializer lets a
                // caller bypass Weekly; only an empty list is rejected.
                List<string> list = this.Days.Distinct().OrderBy(d => (int)d).Select(d => ((int)d).ToString(invariant)).ToList();
                if (list.Count == 0)
                {
                    throw new InvalidOperationException("A weekly schedule needs at least one weekday.");
                }

                return string.Create(invariant, $"{this.Time.Minute} {this.Time.Hour} * * {string.Join(',', list)}");
            }

            case SchedulePattern.Monthly:
            {
                // The range is 1..31 even though the wizard offers at most MaxDayOfMonth, so
                // parsed schedules such as day 30 still render.
                if (this.DayOfMonth is not (>= 1 and <= 31 or LastDayOfMonth))
                {
                    throw new InvalidOperationException("The day of the month must be 1..31 or the last day.");
                }

                string field = this.DayOfMonth == LastDayOfMonth ? "L" : this.DayOfMonth.ToString(invariant);
                return string.Create(invariant, $"{this.Time.Minute} {this.Time.Hour} {field} * *");
            }

            case SchedulePattern.EveryMinutes:
                if (this.Interval is < 1 or > 59)
                {
                    throw new InvalidOperationException("The minute interval must be 1..59.");
                }

                return this.Interval == 1 ? "* * * * *" : string.Create(invariant, $"*/{this.Interval} * * * *");

            case SchedulePattern.EveryHours:
                if (this.Interval is < 1 or > 23)
                {
                    throw new InvalidOperationException("The hour interval must be 1..23.");
                }

                return this.Interval == 1
                    ? string.Create(invariant, $"{this.Time.Minute} * * * *")
                    : string.Create(invariant, $"{this.Time.Minute} */{this.Interval} * * *");

            default:
                throw new InvalidOperationException("Unknown schedule pattern.");
        }
    }

    /// <summary>
    /// Parses a standard five-field cron expression back into the wizard model.
    /// Accepts exactly what <see cref="ToCron"/> emits plus the equivalent plain step
    /// form (<c>*/3 * * * *</c>, <c>5 */2 * * *</c>) and a day list
    /// (<c>0 2 * * 1,3,5</c>), so a schedule set up elsewhere or by an older release
    /// still opens in the wizard. Anything outside that grammar — a range, a slash step
    /// other than a plain step, a month, a missing minute or hour — is not representable
    /// and returns <see langword="false"/>.
    /// </summary>
    public static bool TryParse(string? cron, out ScheduleSpec? spec)
    {
        spec = null;
        // Repeated spaces are collapsed, so "0  2 * * *" still parses; null or blank input gives
        // no fields and fails the count check.
        string[] fields = cron?.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                          ?? [];
        if (fields.Length != 5)
        {
            return false;
        }

        string minuteField = fields[0];
        string hourField = fields[1];
        string dayOfMonthField = fields[2];
        string monthField = fields[3];
        string dayOfWeekField = fields[4];
        if (monthField != "*")
        {
            return false;
        }

        if (dayOfMonthField == "*" && dayOfWeekField == "*" && hourField == "*")
        {
            if (minuteField == "*")
            {
                spec = EveryMinutes(1);
                return true;
            }

            if (TryStep(minuteField, out int minutes) && minutes is >= 2 and <= 59)
            {
                spec = EveryMinutes(minutes);
                return true;
            }
        }

        if (!TryNumber(minuteField, 0, 59, out int minute))
        {
            return false;
        }

        if (dayOfMonthField == "*" && dayOfWeekField == "*" && (hourField == "*" || TryStep(hourField, out _)))
        {
            int repeat = hourField == "*" ? 1 : int.Parse(hourField[2..], CultureInfo.InvariantCulture);
            if (repeat is < 1 or > 23)
            {
                return false;
            }

            spec = EveryHours(repeat, minute);
            return true;
        }

        if (!TryNumber(hourField, 0, 23, out int hour))
        {
            return false;
        }

        TimeOnly time = new(hour, minute);
        if (dayOfMonthField == "*" && dayOfWeekField == "*")
        {
            spec = Daily(time);
            return true;
        }

        if (dayOfMonthField == "*")
        {
            List<DayOfWeek> weekdays = [];
            foreach (string part in dayOfWeekField.Split(','))
            {
                // A non-numeric entry such as a name, range or step makes the whole expression
                // unrepresentable instead of being skipped.
                if (!TryNumber(part, 0, 7, out int number))
                {
                    return false;
                }

                // Weekly turns a list that covers all seven days into Daily, so "0 2 * *
                // 0-6"-style full lists round-trip as daily.
                weekdays.Add((DayOfWeek)(number % 7)); // 7 is Sunday's classic alias of 0.
            }

            spec = Weekly(weekdays, time);
            return true;
        }

        // Both day fields set is rejected: in standard cron that means either day matches, which
        // the model cannot express.
        if (dayOfWeekField != "*")
        {
            return false;
        }

        if (dayOfMonthField == "L")
        {
            spec = Monthly(LastDayOfMonth, time);
            return true;
        }

        if (TryNumber(dayOfMonthField, 1, 31, out int day))
        {
            spec = Monthly(day, time);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Whether a cron string is a valid standard five-field expression.
    /// </summary>
    public static bool IsValidCron(string? cron)
    {
        if (string.IsNullOrWhiteSpace(cron))
        {
            return false;
        }

        try
        {
            Cronos.CronExpression.Parse(cron);
            return true;
        }
        catch (Cronos.CronFormatException)
        {
            return false;
        }
    }

    /// <summary>Parses a fully consumed, invariant-cultured, non-negative integer within a range.</summary>
    private static bool TryNumber(string text, int min, int max, out int value) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;

    /// <summary>
    /// Parses a <c>*/n</c> step into its non-negative divisor.
    /// </summary>
    private static bool TryStep(string text, out int value)
    {
        value = 0;
        return text.StartsWith("*/", StringComparison.Ordinal)
               && int.TryParse(text.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
