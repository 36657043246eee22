/*
 * Code-behind for the finish view; it only loads its XAML.
 */
using System.Windows.Controls;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class FinishView : UserControl
{
    public FinishView() => InitializeComponent();
}
