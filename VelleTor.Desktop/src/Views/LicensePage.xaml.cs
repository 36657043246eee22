/*
 * Code-behind for the license page; it only loads its XAML.
 */
using System.Windows.Controls;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class LicensePage : UserControl
{
    public LicensePage() => InitializeComponent();
}
