namespace VelleTor.Desktop.ViewModels;

/// <summary>The unit a retention count is given in.</summary>
public enum RetentionUnit
{
    Days,
    Weeks,
    Months,
}
