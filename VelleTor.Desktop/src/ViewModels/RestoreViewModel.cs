using Microsoft.Win32;
using VelleTor.Backup.Packaging;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The Restore page: turns a backup package (<c>.sdlb</c>) from a target back into the SQL Server
/// backup file it holds, with the stored key or the recovery key, beside the package. The file is
/// then restored in SQL Server as any <c>.bak</c> is. The same steps as <c>velletor decrypt</c>.
/// </summary>
public sealed partial class RestoreViewModel : PageViewModel
{
    private readonly AppState _state;

    public RestoreViewModel(AppState state)
    {
        _state = state;
    }

    /// <summary>The package to open.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DecryptCommand))]
    public partial string SourceFile { get; set; } = string.Empty;

    /// <summary>The recovery key, needed only when the package was sealed under another key than the stored one.</summary>
    public string RecoveryKey { get; set; } = string.Empty;

    [RelayCommand]
    private void Browse()
    {
        var dialog = new OpenFileDialog { Filter = "VelleTor (*.sdlb)|*.sdlb", CheckFileExists = true };
        if (dialog.ShowDialog() == true)
            SourceFile = dialog.FileName;
    }

    private bool CanDecrypt() => !string.IsNullOrWhiteSpace(SourceFile);

    /// <summary>Writes the backup file beside the package, never over an existing file.</summary>
    [RelayCommand(CanExecute = nameof(CanDecrypt))]
    private Task DecryptAsync() => RunAsync(async () =>
    {
        var source = Path.GetFullPath(SourceFile.Trim());
        SdlbHeader header;
        await using (var probe = File.OpenRead(source))
            header = await SdlbReader.ReadHeaderAsync(probe);

        using var key = Key(header);
        if (key is null)
        {
            SetStatus(StatusKind.Error, Ui.Get("Restore_KeyNeeded"));
            return;
        }

        if (!string.Equals(key.KeyId, header.KeyId, StringComparison.Ordinal))
        {
            SetStatus(StatusKind.Error, Ui.Message(new LocalizedMessage("PKG-1005", header.KeyId, key.KeyId)));
            return;
        }

        var target = Output(source, header);
        if (File.Exists(target))
        {
            SetStatus(StatusKind.Error, Ui.Message(new LocalizedMessage("PKG-1013", target)));
            return;
        }

        // Written under a side name and moved at the end, so a failure never leaves half a file
        // under the real one.
        var partial = target + ".partial";
        try
        {
            await using (var input = File.OpenRead(source))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                await SdlbReader.DecryptAsync(input, output, key);
            File.Move(partial, target);
        }
        finally
        {
            if (File.Exists(partial))
                File.Delete(partial);
        }

        SetStatus(StatusKind.Success, Ui.Format("Restore_Written", target));
    }, Ui.Get("Restore_Decrypting"));

    /// <summary>A typed recovery key first; else the stored key when it is the package's.</summary>
    private MasterKey? Key(SdlbHeader header)
    {
        if (!string.IsNullOrWhiteSpace(RecoveryKey))
            return MasterKey.FromRecoveryKey(RecoveryKey);
        if (!_state.Vault.TryGet(BackupOptions.MasterKeySecretName, out Secret? stored))
            return null;
        var key = MasterKey.FromBase64(stored);
        if (string.Equals(key.KeyId, header.KeyId, StringComparison.Ordinal))
            return key;
        key.Dispose();
        return null;
    }

    /// <summary>The original file name the package carries, beside it; else the package's name as <c>.bak</c>.</summary>
    private static string Output(string source, SdlbHeader header)
    {
        var directory = Path.GetDirectoryName(source) ?? ".";
        var name = header.Metadata.OriginalFileName?.Trim();
        if (!string.IsNullOrEmpty(name))
        {
            name = Path.GetFileName(name.Replace('/', '\\'));
            if (name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                return Path.Combine(directory, name);
        }

        return Path.ChangeExtension(source, ".bak");
    }
}
