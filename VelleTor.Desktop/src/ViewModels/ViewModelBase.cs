using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using VelleTor.Core;
using VelleTor.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelleTor.Desktop.ViewModels;

/// <summary>Status row shared by every screen.</summary>
public abstract partial class ViewModelBase : ObservableObject
{
    protected ViewModelBase()
    {
    }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = string.Empty;

    /// <summary>
    /// Which kind of line <see cref="StatusText"/> is - see <see cref="StatusKind"/>.
    /// Cleared with the text by <c>RunAsync</c>.
    /// </summary>
    [ObservableProperty]
    public partial StatusKind Status { get; set; } = StatusKind.None;

    /// <summary>Sets an outcome line: its message and what kind it is.</summary>
    /// <param name="kind">Error or success, so the view can picture the line.</param>
    /// <param name="text">The already-translated message.</param>
    protected void SetStatus(StatusKind kind, string text)
    {
        Status = kind;
        StatusText = text;
    }

    /// <summary>Clears the status line.</summary>
    protected void ClearStatus() => SetStatus(StatusKind.None, string.Empty);

    /// <summary>Sets the status line (no <c>RunAsync</c> needed), e.g. for tests.</summary>
    /// <param name="kind">Which kind of line this is.</param>
    /// <param name="text">The main-thread phrase, shown as-is.</param>
    internal void ShowStatus(StatusKind kind, string text) => SetStatus(kind, text);

    /// <summary>
    /// Run a unit of work, keeping the UI responsive and surfacing failures in
    /// <see cref="StatusText"/> instead of crashing the window.
    /// </summary>
    protected async Task RunAsync(Func<Task> work, string? busyText = null)
    {
        IsBusy = true;
        if (busyText is not null)
        {
            // Without a busy text the previous status line stays up while the work runs.
            SetStatus(StatusKind.Busy, busyText);
        }

        try
        {
            await work();
        }
        catch (SdlException ex)
        {
            // Known failures carry their own message for the user, shown in the UI language.
            SetStatus(StatusKind.Error, Ui.Message(ex.UserMessage));
        }
        catch (OperationCanceledException)
        {
            // A cancellation is not an error: the line is cleared, removing any busy text, and
            // nothing is reported.
            ClearStatus();
        }
        catch (Exception ex)
        {
            // The raw message is passed through the redactor before display, since unexpected
            // exceptions may carry connection details.
            SetStatus(StatusKind.Error, Ui.Format("Common_UnexpectedError", SecretRedactor.Redact(ex.Message)));
        }
        finally
        {
            // Runs on every path, including a failed status update, so the view never stays stuck
            // busy.
            IsBusy = false;
        }
    }
}
