using System.Windows;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class TargetDialog : Window
{
    public TargetDialog(TargetDialogViewModel viewModel)
    {
        InitializeComponent();
        // OnClosed casts DataContext, so it must stay a TargetDialogViewModel.
        DataContext = viewModel;
    }

    /// <summary>
    /// Makes sure an interactive sign-in in flight is cancelled when the dialog
    /// closes, whichever way it ends (save, cancel, or the X button).
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        ((TargetDialogViewModel)DataContext).CancelSignIn();
        // The sign-in is cancelled before the base Closed handling runs.
        base.OnClosed(e);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // DialogResult closes the window only after a successful save; a failed save leaves it
        // open.
        if (((TargetDialogViewModel)DataContext).TrySave())
        {
            DialogResult = true;
        }
    }
}
