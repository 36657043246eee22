/*
 * Code-behind for the targets view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class TargetsView : UserControl
{
    public TargetsView() => InitializeComponent();
}
