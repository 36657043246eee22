namespace VelleTor.Desktop.ViewModels;

/// <summary>One entry of the day-of-month picker; Value 0 means the last day.</summary>
public sealed record DayOfMonthItem(int Value, string Text);
