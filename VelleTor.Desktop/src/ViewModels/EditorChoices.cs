using CommunityToolkit.Mvvm.ComponentModel;
using VelleTor.Backup.Targets;
using VelleTor.Core;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
///     Retention as a number plus a unit (days, weeks or months). A retention that sets
///     more than one counter is presented as Custom and kept untouched until the number
///     or the unit is changed.
/// </summary>
public sealed partial class RetentionEditor : ObservableObject
{
    public static IReadOnlyList<RetentionUnit> Units { get; } = Enum.GetValues<RetentionUnit>();

    private RetentionPolicy _original = new();
    private bool _loading;
    private bool _touched;

    [ObservableProperty] private int _amount = 14;

    [ObservableProperty] private RetentionUnit _unit = RetentionUnit.Days;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CustomText))]
    private bool _isCustom;

    /// <summary>Note describing the original retention while it is custom.</summary>
    public string CustomText => IsCustom ? Ui.Format("Retention_CustomHint", JobText.Retention(_original)) : string.Empty;

    /// <summary>Takes over the current retention, and recognises whether it is a custom one.</summary>
    public void Load(RetentionPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);

        _loading = true;
        try
        {
            // Copied field by field so later edits to the caller's policy cannot change what Build
            // returns for an untouched custom retention.
            _original = new RetentionPolicy { Daily = policy.Daily, Weekly = policy.Weekly, Monthly = policy.Monthly };

            var set = (new[]
            {
                (RetentionUnit.Days, policy.Daily),
                (RetentionUnit.Weeks, policy.Weekly),
                (RetentionUnit.Months, policy.Monthly)
            }).Where(p => p.Item2 > 0).ToList();

            // Two or more non-zero counters, e.g. Daily 7 and Weekly 4, count as custom; a single
            // counter maps straight onto number plus unit.
            IsCustom = set.Count > 1;

            // The last non-zero counter wins, so Daily 7 with Monthly 6 shows 6 Months. With no
            // counter set, the editor falls back to 14 Days.
            var chosen = set.Count == 0 ? (RetentionUnit.Days, 14) : set[^1];
            Unit = chosen.Item1;
            Amount = chosen.Item2;

            // Set after Unit and Amount, because their change handlers run during loading too.
            _touched = false;
        }
        finally
        {
            _loading = false;
            // Raised in finally because CustomText depends on _original, which changes without
            // IsCustom having to change.
            OnPropertyChanged(nameof(CustomText));
        }
    }

    /// <summary>
    ///     The resulting retention. A custom retention that has not been changed is kept
    ///     as it is; otherwise only the counter of the chosen unit is set.
    /// </summary>
    public RetentionPolicy Build()
    {
        // Only an untouched custom retention keeps all three counters; any edit collapses the
        // result to one counter.
        if (IsCustom && !_touched)
            return new RetentionPolicy { Daily = _original.Daily, Weekly = _original.Weekly, Monthly = _original.Monthly };

        return new RetentionPolicy
        {
            Daily = Unit == RetentionUnit.Days ? Amount : 0,
            Weekly = Unit == RetentionUnit.Weeks ? Amount : 0,
            Monthly = Unit == RetentionUnit.Months ? Amount : 0
        };
    }

    // Changing the number or the unit lifts the custom lock – but not while loading.
    private void Touch()
    {
        // Without this guard, assigning Unit and Amount in Load would clear IsCustom straight
        // away.
        if (_loading) return;

        _touched = true;

        if (IsCustom) IsCustom = false;
    }

    partial void OnAmountChanged(int value) => Touch();
    partial void OnUnitChanged(RetentionUnit value) => Touch();
}

/// <summary>A target selectable in the job editor.</summary>
public sealed partial class TargetChoice : ObservableObject
{
    private readonly TargetOptions _options;

    public TargetChoice(TargetOptions options) => _options = options;

    public string Name => _options.Id;

    public string Location => _options.DisplayLocation;

    public bool Enabled => _options.Enabled;

    [ObservableProperty] private bool _isSelected;
}

/// <summary>A selectable source with its display text.</summary>
public sealed record SourceChoice(string Id, string Text);
