using CommunityToolkit.Mvvm.ComponentModel;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// One page of the guided setup: a title, what the step is <i>for</i> in
/// plain language, and the editor that performs it.
/// </summary>
/// <param name="titleKey">Key of the step's title.</param>
/// <param name="descriptionKey">Key of the plain-language description.</param>
public sealed partial class WizardStep(string titleKey, string descriptionKey, EditorViewModel editor) : ObservableObject
{
    /// <summary>The localized title.</summary>
    public string Title { get; } = Ui.Get(titleKey);

    /// <summary>The localized, jargon-free description.</summary>
    public string Description { get; } = Ui.Get(descriptionKey);

    /// <summary>What the page does.</summary>
    public EditorViewModel Editor { get; } = editor;

    /// <summary>Whether this is the page being shown.</summary>
    [ObservableProperty]
    public partial bool IsCurrent { get; set; }

    /// <summary>Whether the page has been confirmed.</summary>
    [ObservableProperty]
    public partial bool IsDone { get; set; }

    /// <summary>The position within the guide (1-based), shown as a counter.</summary>
    public required int Number { get; init; }
}
