using CommunityToolkit.Mvvm.Input;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// What the restore test cannot do, for the dialog that asks before running.
/// </summary>
public sealed partial class PermissionPromptViewModel
{
    /// <summary>
    /// Values are copied once; later changes to the notice are not reflected.
    /// </summary>
    public PermissionPromptViewModel(PermissionNotice notice, string continueText)
    {
        Reason = notice.Reason;
        MissingText = notice.MissingText;
        Script = notice.Script;
        ContinueText = continueText;
    }

    public string Reason { get; }

    public string MissingText { get; }

    public string Script { get; }

    /// <summary>
    /// No script means nothing to copy, so the copy button can be hidden.
    /// </summary>
    public bool HasScript => Script.Length > 0;

    public string ContinueText { get; }

    [RelayCommand]
    private void CopyScript() => ScriptClipboard.Copy(Script);
}
