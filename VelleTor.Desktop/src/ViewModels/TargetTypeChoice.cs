using VelleTor.Backup.Targets;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// One line of the wizard's "where backups will be kept" list.
/// </summary>
/// <param name="Type">What this line creates.</param>
/// <param name="Text">Second line's heading.</param>
/// <param name="IsEnabled">Whether this place's requirement is met.</param>
/// <param name="Reason">
/// Which requirement is missing. Empty when it is met.
/// </param>
public sealed record TargetTypeChoice(
    TargetType Type,
    string Text,
    bool IsEnabled,
    string Reason);
