/*
 * Turns a backup schedule into picker options and back, so the user sets one up without writing
 * cron. Load parses a cron line into Choice, Time, ticked Days, DayOfMonth and Interval, and shows
 * the raw line as Custom when ScheduleSpec cannot classify it. Build reads those same options back
 * into a cron line or a problem key. Every option change, including ticking a day, calls
 * UpdateSummary. That runs Build and puts JobText's description of the result into Summary.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// Builds a backup schedule by asking the user instead of writing cron.
/// A custom cron line is still available for anyone who wants one.
/// </summary>
public sealed partial class JobScheduleEditor : ObservableObject
{
    /// <summary>
    /// The minute past the hour for hourly schedules, which no visible option edits. Only Load sets
    /// it, so it keeps its last value when other patterns are loaded.
    /// </summary>
    private int _minute;

    public JobScheduleEditor()
    {
        // Days are listed Monday first, with only Sunday ticked to begin with.
        Days = new[]
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        }.Select(d => new DayItem(d, d == DayOfWeek.Sunday)).ToList();

        foreach (var day in Days)
        {
            // Ticking or unticking a day refreshes Summary at once, since DayItem raises
            // PropertyChanged for IsChecked.
            day.PropertyChanged += (_, _) => UpdateSummary();
        }

        // Only days 1 to 28 are offered, plus one entry with Value 0 for the last day. Load maps
        // days 29 to 31 onto that entry.
        var days = new List<DayOfMonthItem>();
        days.AddRange(Enumerable.Range(1, 28).Select(d => new DayOfMonthItem(d, d.ToString(CultureInfo.InvariantCulture))));
        days.Add(new DayOfMonthItem(0, Ui.Get("Sched_LastDay")));
        DaysOfMonth = [.. days];

        // Setting Interval already runs OnIntervalChanged, but the explicit UpdateSummary still
        // fills Summary if the value did not change.
        Interval = ScheduleSpec.MinuteIntervals.Contains(15) ? 15 : 1;
        UpdateSummary();
    }

    /// <summary>The choices offered.</summary>
    public static IReadOnlyList<ScheduleChoice> Choices { get; } = Enum.GetValues<ScheduleChoice>();

    public IReadOnlyList<DayItem> Days { get; }

    public IReadOnlyList<DayOfMonthItem> DaysOfMonth { get; }

    /// <summary>The minute or hour steps that make sense for the chosen unit.</summary>
    public IReadOnlyList<int> Intervals
        => Choice == ScheduleChoice.EveryHours ? ScheduleSpec.HourIntervals : ScheduleSpec.MinuteIntervals;

    /// <summary>Times offered to pick, in 30-minute steps.</summary>
    public static IReadOnlyList<string> Times { get; } = Enumerable.Range(0, 48)
        .Select(i => new TimeOnly(i / 2, i % 2 * 30).ToString("HH:mm", CultureInfo.InvariantCulture))
        .ToList();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTime), nameof(ShowDays), nameof(ShowDayOfMonth),
        nameof(ShowInterval), nameof(IsCustom), nameof(Intervals), nameof(IntervalUnitText))]
    public partial ScheduleChoice Choice { get; set; }

    [ObservableProperty]
    public partial string Time { get; set; } = "23:00";

    /// <summary>0 means the last day of the month.</summary>
    [ObservableProperty]
    public partial int DayOfMonth { get; set; } = 1;

    [ObservableProperty]
    public partial int Interval { get; set; } = 1;

    [ObservableProperty]
    public partial string CronText { get; set; } = string.Empty;

    /// <summary>Sentence describing what the current choice means.</summary>
    [ObservableProperty]
    public partial string Summary { get; set; } = string.Empty;

    public bool ShowTime => Choice is ScheduleChoice.Daily or ScheduleChoice.Weekly or ScheduleChoice.Monthly;

    public bool ShowDays => Choice == ScheduleChoice.Weekly;

    public bool ShowDayOfMonth => Choice == ScheduleChoice.Monthly;

    public bool ShowInterval => Choice is ScheduleChoice.EveryMinutes or ScheduleChoice.EveryHours;

    public bool IsCustom => Choice == ScheduleChoice.Custom;

    public string IntervalUnitText => Ui.Get(Choice == ScheduleChoice.EveryHours ? "Schedule_Hours" : "Schedule_Minutes");

    /// <summary>Loads an existing schedule, showing a cron line the editor cannot classify as Custom.</summary>
    public void Load(string? cron)
    {
        // A null or unclassifiable line ends up as Custom, with CronText holding the raw line, or
        // an empty string for null.
        if (!ScheduleSpec.TryParse(cron, out var spec))
        {
            Choice = ScheduleChoice.Custom;
            // Assigned after Choice so it replaces whatever OnChoiceChanged put into CronText when
            // Choice became Custom.
            CronText = cron ?? string.Empty;
            return;
        }

        switch (spec.Pattern)
        {
            case SchedulePattern.Daily:
                Choice = ScheduleChoice.Daily;
                Time = Format(spec.Time);
                break;
            case SchedulePattern.Weekly:
                Choice = ScheduleChoice.Weekly;
                Time = Format(spec.Time);
                foreach (var day in Days)
                {
                    day.IsChecked = spec.Days.Contains(day.Day);
                }
                break;
            case SchedulePattern.Monthly:
                Choice = ScheduleChoice.Monthly;
                Time = Format(spec.Time);
                DayOfMonth = spec.DayOfMonth > 28 ? 0 : spec.DayOfMonth;
                break;
            case SchedulePattern.EveryMinutes:
                Choice = ScheduleChoice.EveryMinutes;
                // Interval is set after Choice because OnChoiceChanged may already have reset it
                // to 15 or 6 to suit the unit.
                Interval = spec.Interval;
                break;
            default:
                Choice = ScheduleChoice.EveryHours;
                Interval = spec.Interval;
                // Any pattern not matched above is treated as hourly, keeping the spec's minute in
                // _minute for Build.
                _minute = spec.Time.Minute;
                break;
        }

        CronText = spec.ToCron();
        // Catches the case where no setter saw a change and so none of the change handlers ran.
        UpdateSummary();
    }

    public void LoadDefault(JobKind kind)
    {
        // Each default is a cron line sent back through Load. "0 4 * * 0" reads in standard cron
        // as 04:00 on Sundays.
        Load(kind switch
        {
            JobKind.Log => ScheduleSpec.EveryMinutes(15).ToCron(),
            JobKind.Differential => ScheduleSpec.EveryHours(6).ToCron(),
            JobKind.Full => "0 4 * * 0",
            _ => ScheduleSpec.Daily(new TimeOnly(23, 0)).ToCron()
        });
    }

    /// <summary>
    /// Returns the cron line for the chosen options, or the validation error to show.
    /// </summary>
    public (string? Cron, string? Problem) Build()
    {
        // Problems are returned as resource-style keys such as Schedule_NoDays, with Cron null. On
        // success Problem is null.
        switch (Choice)
        {
            case ScheduleChoice.Custom:
                // Custom text is only validated and trimmed, never rebuilt.
                return ScheduleSpec.IsValidCron(CronText)
                    ? (CronText.Trim(), null)
                    : (null, "Schedule_CronInvalid");
            case ScheduleChoice.Daily:
                if (!TryTime(out var daily)) return (null, "Schedule_TimeInvalid");
                return (ScheduleSpec.Daily(daily).ToCron(), null);
            case ScheduleChoice.Weekly:
                if (!TryTime(out var weekly)) return (null, "Schedule_TimeInvalid");
                // Days are collected in the Monday-first order of Days. No ticked day gives
                // Schedule_NoDays even if the time is valid.
                var chosen = Days.Where(d => d.IsChecked).Select(d => d.Day).ToList();
                return chosen.Count == 0
                    ? (null, "Schedule_NoDays")
                    : (ScheduleSpec.Weekly(chosen, weekly).ToCron(), null);
            case ScheduleChoice.Monthly:
                if (!TryTime(out var monthly)) return (null, "Schedule_TimeInvalid");
                // DayOfMonth 0 is passed through unchanged and stands for the last day of the
                // month.
                return (ScheduleSpec.Monthly(DayOfMonth, monthly).ToCron(), null);
            case ScheduleChoice.EveryMinutes:
                return (ScheduleSpec.EveryMinutes(Interval).ToCron(), null);
            default:
                // Interval steps are not checked here; the hourly line uses the minute kept by
                // Load.
                return (ScheduleSpec.EveryHours(Interval, _minute).ToCron(), null);
        }
    }

    /// <summary>
    /// Time is a free string. It is trimmed and parsed strictly as 24-hour "HH:mm" in the invariant
    /// culture, and a null Time simply fails.
    /// </summary>
    private bool TryTime(out TimeOnly time)
        => TimeOnly.TryParseExact(Time?.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    private static string Format(TimeOnly time) => time.ToString("HH:mm", CultureInfo.InvariantCulture);

    private void UpdateSummary()
    {
        var (cron, _) = Build();
        // An invalid option set, such as a bad time or no ticked days, shows an empty summary
        // instead of an error.
        Summary = cron is null ? string.Empty : JobText.DescribeCron(cron);
    }

    partial void OnChoiceChanged(ScheduleChoice value)
    {
        // Switching between minutes and hours needs an interval that fits the unit.
        if (value == ScheduleChoice.EveryMinutes && !ScheduleSpec.MinuteIntervals.Contains(Interval))
        {
            // For example, moving from hours with an interval of 6 to minutes gives 15 if 6 is not
            // a minute step.
            Interval = 15;
        }
        else if (value == ScheduleChoice.EveryHours && !ScheduleSpec.HourIntervals.Contains(Interval))
        {
            Interval = 6;
        }
        else if (value == ScheduleChoice.Custom && CronText.Length == 0)
        {
            var (cron, _) = Build();
            CronText = cron ?? string.Empty;
        }

        UpdateSummary();
    }

    /// <summary>
    /// Each of these handlers runs only when the generated setter sees a new value.
    /// </summary>
    partial void OnTimeChanged(string value) => UpdateSummary();

    partial void OnDayOfMonthChanged(int value) => UpdateSummary();

    partial void OnIntervalChanged(int value) => UpdateSummary();

    partial void OnCronTextChanged(string value) => UpdateSummary();
}
