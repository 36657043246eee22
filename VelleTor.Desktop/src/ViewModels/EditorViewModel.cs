using System.Threading.Tasks;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The base of a view that edits one thing and can be closed without losing
/// the caller's edits.
/// </summary>
public abstract class EditorViewModel : ViewModelBase
{
    /// <summary>Runs once, when its host is about to show it.</summary>
    public virtual Task ActivateAsync() => Task.CompletedTask;

    /// <summary>Whether the view may be committed.</summary>
    /// <returns>
    /// True when there is nothing to decide or the inputs are complete. A view
    /// that says no has put its own message in its status line.
    /// </returns>
    public virtual Task<bool> ValidateAsync() => Task.FromResult(true);
}
