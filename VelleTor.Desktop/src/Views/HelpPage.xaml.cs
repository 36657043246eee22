using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class HelpPage : UserControl
{
    public HelpPage() => InitializeComponent();

    /// <summary>
    /// Double-clicking the License heading toggles the owner commercial unlock.
    /// </summary>
    private void LicenseHeading_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Single and triple clicks do nothing, and so does any other DataContext type.
        if (e.ClickCount == 2 && DataContext is HelpViewModel viewModel)
        {
            viewModel.ToggleOwnerUnlock();
        }
    }
}
