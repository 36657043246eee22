/*
 * Code-behind for the wizard's jobs step; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using VelleTor.Desktop.ViewModels;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.Views;

public partial class WizardJobsView : UserControl
{
    public WizardJobsView() => InitializeComponent();
}
