using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// One pane of the permissions screen: either the rights the backup
/// needs, or the rights the restore test adds.
/// </summary>
public sealed partial class PermissionGroup
{
    /// <summary>
    /// An empty missing list marks the pane as OK, and an empty script hides the copy button.
    /// </summary>
    public PermissionGroup(string title, string hint, IReadOnlyList<string> missing, string script, string okText)
    {
        Title = title;
        Hint = hint;
        Missing = missing;
        Script = script;
        OkText = okText;
    }

    public string Title { get; }

    public string Hint { get; }

    public IReadOnlyList<string> Missing { get; }

    /// <summary>
    /// One missing right per line.
    /// </summary>
    public string MissingText => string.Join("\n", Missing);

    public string Script { get; }

    public bool HasScript => Script.Length > 0;

    /// <summary>
    /// IsOk and IsMissing are exact opposites, kept separate for binding.
    /// </summary>
    public bool IsOk => Missing.Count == 0;

    public bool IsMissing => Missing.Count > 0;

    /// <summary>The success line for this pane (&quot;nothing missing&quot;).</summary>
    public string OkText { get; }

    [RelayCommand]
    private void CopyScript() => ScriptClipboard.Copy(Script);
}
