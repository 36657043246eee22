/*
 * Code-behind for the targets page; it only loads its XAML.
 */
using System.Windows.Controls;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class TargetsPage : UserControl
{
    public TargetsPage() => InitializeComponent();
}
