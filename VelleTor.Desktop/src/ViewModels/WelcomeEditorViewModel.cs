using CommunityToolkit.Mvvm.ComponentModel;
using VelleTor.Core.Localization;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

/// <summary>First wizard step: pick the display language.</summary>
public sealed partial class WelcomeEditorViewModel : EditorViewModel
{
    private AppState _state;

    public WelcomeEditorViewModel(AppState state)
    {
        _state = state;
        Languages = LanguageOption.All();
    }

    /// <summary>Language options offered in the picker.</summary>
    public IReadOnlyList<LanguageOption> Languages { get; }

    /// <summary>Selected language (also drives the whole wizard through localization).</summary>
    [ObservableProperty]
    public partial LanguageOption? Language { get; set; }

    /// <summary>Raised after the language choice has been applied.</summary>
    public event EventHandler? LanguageChanged;

    /// <summary>
    /// Preselects the running language, or the first offered language when the
    /// running one is not supported.
    /// </summary>
    public void Load()
    {
        // Matches on the two-letter code of the running culture; Languages[0] throws if the
        // catalog offers no language at all.
        Language = Languages.FirstOrDefault(l => l.Code == Ui.Culture.TwoLetterISOLanguageName) ?? Languages[0];
    }

    partial void OnLanguageChanged(LanguageOption? value)
    {
        // Setting the language the configuration already holds does nothing, so Load does not
        // raise LanguageChanged when it picks the running language.
        if (value is null || value.Code == _state.Config.Language)
        {
            return;
        }

        // The configuration is updated before the event fires, so handlers already read the new
        // code.
        _state.Config.Language = value.Code;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Display entry of the language picker.</summary>
/// <param name="Code">Two-letter culture code.</param>
/// <param name="Name">Native name.</param>
public sealed record LanguageOption(string Code, string Name)
{
    /// <summary>Every supported language, in its own name.</summary>
    public static IReadOnlyList<LanguageOption> All() => MessageCatalog.AvailableLanguages()
        .Select(c => new LanguageOption(c.TwoLetterISOLanguageName, char.ToUpper(c.NativeName[0], c) + c.NativeName[1..]))
        .ToList();

    /// <inheritdoc />
    public override string ToString() => Name;
}
