/*
 * Manages the backup master key. Load either shows the id of the key already in the vault or
 * generates a pending key and shows its recovery key. For a pending key, ValidateAsync requires
 * the safe-storage tick plus typed text starting with the first four normalized characters of the
 * recovery key. Apply then stores the key, disposes it and clears the shown recovery key. Copy and
 * SaveToFile put the recovery key on the clipboard or in a text file.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VelleTor.Backup.Packaging;
using VelleTor.Core.Security;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

/// <summary>The encryption key page.</summary>
public sealed partial class EncryptionEditorViewModel : EditorViewModel
{
    private readonly AppState _state;
    /// <summary>
    /// Non-null only after Load generated a key and before Apply stores it; IsNewKey mirrors this.
    /// </summary>
    private MasterKey? _pendingKey;

    [ObservableProperty]
    private string keyId = string.Empty;

    [ObservableProperty]
    private string recoveryKey = string.Empty;

    [ObservableProperty]
    private bool hasExistingKey;

    [ObservableProperty]
    private bool storedSafely;

    [ObservableProperty]
    private string confirmText = string.Empty;

    public EncryptionEditorViewModel(AppState state)
    {
        _state = state;
    }

    public bool IsNewKey => _pendingKey is not null;

    public void Load()
    {
        if (_state.Vault.TryGet("backup.masterKey", out Secret? existing) && existing is not null)
        {
            // The stored key is decoded only to read its id and is disposed at once; no recovery
            // key is shown for it.
            using (MasterKey key = MasterKey.FromBase64(existing))
            {
                HasExistingKey = true;
                KeyId = key.KeyId;
            }

            return;
        }

        // ??= keeps the same pending key across repeated Load calls, so a recovery key the user
        // already saved stays valid.
        _pendingKey ??= MasterKey.Generate();
        HasExistingKey = false;
        KeyId = _pendingKey.KeyId;
        RecoveryKey = _pendingKey.ToRecoveryKey().Reveal();
        // IsNewKey is computed, so its change has to be raised by hand.
        OnPropertyChanged(nameof(IsNewKey));
    }

    public void Apply()
    {
        // With no pending key nothing is written, so calling Apply again after it has stored the
        // key changes nothing.
        if (_pendingKey is null)
        {
            return;
        }

        _state.Vault.Set("backup.masterKey", _pendingKey.ToBase64().Reveal());
        _pendingKey.Dispose();
        _pendingKey = null;
        RecoveryKey = string.Empty;
        HasExistingKey = true;
        OnPropertyChanged(nameof(IsNewKey));
    }

    public override Task<bool> ValidateAsync()
    {
        if (!IsNewKey)
        {
            return Task.FromResult(true);
        }

        // Only the first four normalized characters must match, and both sides pass through
        // Normalize, so dashes, spacing and case do not matter.
        string expected = Normalize(RecoveryKey)[..4];
        string typed = Normalize(ConfirmText);
        if (!StoredSafely || typed.Length < 4 || !typed.StartsWith(expected, StringComparison.Ordinal))
        {
            SetStatus(StatusKind.Error, Ui.Get("Encryption_ConfirmRequired"));
            return Task.FromResult(false);
        }

        ClearStatus();
        return Task.FromResult(true);
    }

    /// <summary>Removes dashes, blanks and case — and evens out the lookalike characters.</summary>
    private static string Normalize(string text)
    {
        StringBuilder result = new(text.Length);
        foreach (char raw in text)
        {
            if (raw is '-' or ' ' or '\t')
            {
                continue;
            }

            result.Append(raw switch
            {
                'O' or 'o' => '0',
                'I' or 'L' or 'l' or 'i' or '1' or 'İ' or 'ı' => '1',
                _ => char.ToUpperInvariant(raw),
            });
        }

        return result.ToString();
    }

    [RelayCommand]
    private void Copy()
    {
        System.Windows.Clipboard.SetText(RecoveryKey);
        SetStatus(StatusKind.Success, Ui.Get("Encryption_Copied"));
    }

    [RelayCommand]
    private void SaveToFile()
    {
        SaveFileDialog dialog = new()
        {
            FileName = $"VelleTor-recovery-key-{Environment.MachineName}.txt",
            Filter = "Text|*.txt",
        };
        // If the dialog is cancelled, nothing is written.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        StringBuilder text = new();
        text.AppendLine(Ui.Get("Encryption_FileHeader"));
        text.AppendLine();
        text.AppendLine(Ui.Format("Encryption_FileServer", Environment.MachineName));
        text.AppendLine(Ui.Format("Encryption_FileKeyId", KeyId));
        text.AppendLine();
        text.AppendLine(RecoveryKey);
        text.AppendLine();
        text.AppendLine(Ui.Get("Encryption_FileWarning"));

        // Overwrites any existing file at the chosen path. The recovery key is written as plain
        // text.
        File.WriteAllText(dialog.FileName, text.ToString(), Encoding.UTF8);
        SetStatus(StatusKind.Success, Ui.Format("Encryption_SavedTo", dialog.FileName));
    }
}
