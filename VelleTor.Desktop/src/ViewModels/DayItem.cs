/*
 * Holds one weekday for the weekly picker and whether it is ticked.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelleTor.Desktop.ViewModels;

/// <summary>One weekday chip in the weekly schedule picker.</summary>
public sealed partial class DayItem : ObservableObject
{
    public DayItem(DayOfWeek day, bool isChecked)
    {
        Day = day;
        IsChecked = isChecked;
    }

    public DayOfWeek Day { get; }

    /// <summary>
    /// Read on each access, so it follows Ui.Culture, but it raises no change notification.
    /// </summary>
    public string Name
        => Ui.Culture.DateTimeFormat.GetAbbreviatedDayName(Day);

    [ObservableProperty]
    public partial bool IsChecked { get; set; }
}
