/*
 * Job editor dialog bound to its view model. Save closes it with a true result only when TrySave
 * succeeds; otherwise it stays open.
 */
using System.Windows;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class JobDialog : Window
{
    public JobDialog(JobDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (((JobDialogViewModel)DataContext).TrySave())
        {
            DialogResult = true;
        }
    }
}
