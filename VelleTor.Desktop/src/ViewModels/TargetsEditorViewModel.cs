using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using VelleTor.Backup.Targets;
using VelleTor.Core.Localization;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// One row of the targets list. A snapshot of the list entry, replaced rather than mutated.
/// Everything the view shows is derived from <see cref="Options"/>, which is never shown raw.
/// </summary>
public sealed class TargetItem(TargetOptions options)
{
    public TargetOptions Options { get; } = options;

    public string Name => Options.Id;
    public string Type => Ui.Get($"Enum_TargetType_{Options.Type}");
    public string Location => Options.DisplayLocation;
    public bool Enabled => Options.Enabled;
}

/// <summary>
/// Where the backup goes — a list of target definitions.
///
/// <para>Secrets are staged here: a typed password is held as a pending value and only written to
/// the vault when the changes are applied. Cancel changes nothing.</para>
/// </summary>
public sealed partial class TargetsEditorViewModel : EditorViewModel
{
    /// <summary>
    /// Shows the add/edit dialog. The view wires this to
    /// <c>Views.TargetDialog</c>, since the view already has the right owner window.
    /// Returns true when the user pressed Save.
    /// </summary>
    public static Func<TargetDialogViewModel, bool>? ShowDialog { get; set; }

    private readonly AppState _state;
    private readonly Dictionary<string, string> _pendingSecrets;
    private readonly HashSet<string> _removedSecrets;
    private OAuthOptions _oauth = new();

    public TargetsEditorViewModel(AppState state)
    {
        _state = state;
        Targets = [];
        _pendingSecrets = new Dictionary<string, string>(StringComparer.Ordinal);
        _removedSecrets = new HashSet<string>(StringComparer.Ordinal);
    }

    public ObservableCollection<TargetItem> Targets { get; }

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(RemoveCommand))]
    public partial TargetItem? Selected { get; set; }

    public void Load(BackupOptions options)
    {
        _oauth = options.OAuth;
        Targets.Clear();
        foreach (TargetOptions target in options.Targets)
        {
            Targets.Add(new TargetItem(target));
        }
    }

    /// <summary>
    /// Writes the list into <paramref name="options"/> and settles the staged secrets: removed ones
    /// leave the vault unless still named, typed ones are stored.
    /// </summary>
    public void Apply(BackupOptions options)
    {
        // Targets carry only options; the secrets they name reach the vault through the loops
        // below, not through this list.
        options.Targets = Targets.Select(t => t.Options).ToList();

        // A removed name survives if a newly typed secret reuses it or a remaining target still
        // names it; otherwise deleting it would strip another target's token.
        foreach (string name in _removedSecrets)
        {
            if (!_pendingSecrets.ContainsKey(name)
                && !Targets.Any(t => string.Equals(t.Options.RefreshTokenSecretName, name, StringComparison.Ordinal)))
            {
                _state.Vault.Remove(name);
            }
        }

        // Removals settle before pending writes, so a name both removed and retyped ends up
        // stored.
        _removedSecrets.Clear();

        foreach ((string name, string value) in _pendingSecrets)
        {
            _state.SetSecretIfGiven(name, value);
        }

        _pendingSecrets.Clear();
    }

    // ============= Commands =============

    [RelayCommand]
    private void Add()
    {
        TargetDialogViewModel dialog = new(_state, new TargetOptions { Id = NextId(), Type = TargetType.Local },
            isNew: true, Targets.Select(t => t.Name), _oauth);
        if (ShowDialog?.Invoke(dialog) == true)
        {
            // Secrets are staged only after Save; a cancelled dialog leaves the pending set
            // untouched.
            Commit(dialog);
            Targets.Add(new TargetItem(dialog.Result));
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Edit()
    {
        TargetItem current = Selected!;
        // Other names are passed so the dialog can reject duplicates; the row being edited is left
        // out so it may keep its own name.
        TargetDialogViewModel dialog = new(_state, current.Options, isNew: false,
            Targets.Where(t => t != current).Select(t => t.Name), _oauth);
        if (ShowDialog?.Invoke(dialog) == true)
        {
            Commit(dialog);
            // The row is replaced, not mutated, so the collection raises a change for the view.
            Targets[Targets.IndexOf(current)] = new TargetItem(dialog.Result);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Remove()
    {
        // Guards a direct call while nothing is selected, since CanExecute only gates the command.
        if (Selected is null)
        {
            return;
        }

        // The vault secret is removed when the change is applied — and kept if another target
        // still names the same item.
        if (!string.IsNullOrWhiteSpace(Selected.Options.RefreshTokenSecretName))
        {
            // Names are trimmed before staging, while the check in Apply compares untrimmed names
            // ordinally, so padded names only match if they were already trimmed.
            string name = Selected.Options.RefreshTokenSecretName.Trim();
            _removedSecrets.Add(name);
            // A secret typed earlier for the removed target is dropped so Apply does not write it
            // back after removal, unless another target still names it.
            if (!Targets.Any(t => t != Selected
                && string.Equals(t.Options.RefreshTokenSecretName, name, StringComparison.Ordinal)))
            {
                _pendingSecrets.Remove(name);
            }
        }

        Targets.Remove(Selected);
    }

    private bool HasSelection() => Selected is not null;

    public override Task<bool> ValidateAsync()
    {
        // At least one enabled target is required; a list that is empty or fully disabled fails.
        if (!Targets.Any(t => t.Enabled))
        {
            SetStatus(StatusKind.Error, Ui.Message(new LocalizedMessage("BKP-1006")));
            return Task.FromResult(false);
        }

        ClearStatus();
        return Task.FromResult(true);
    }

    // ============= Helpers =============

    /// <summary>
    /// Commit applies a dialog's typed secrets to the pending set. The dialog never writes to the
    /// vault itself.
    /// </summary>
    private void Commit(TargetDialogViewModel dialog)
    {
        foreach (KeyValuePair<string, string> secret in dialog.TypedSecrets())
        {
            _pendingSecrets[secret.Key] = secret.Value;
        }
    }

    private string NextId()
    {
        for (var counter = 1; ; counter++)
        {
            string candidate = "target" + counter.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Case is ignored, so "Target1" blocks "target1"; the loop ends because the list is
            // finite.
            if (!Targets.Any(t => string.Equals(t.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }
        }
    }
}
