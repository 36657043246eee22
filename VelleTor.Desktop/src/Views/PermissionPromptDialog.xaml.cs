/*
 * Permission prompt bound to its view model. Continue closes it with a true dialog result.
 */
using System.Windows;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class PermissionPromptDialog : Window
{
    public PermissionPromptDialog(PermissionPromptViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnContinue(object sender, RoutedEventArgs e) => DialogResult = true;
}
