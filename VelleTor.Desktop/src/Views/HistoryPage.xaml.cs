/*
 * Code-behind for the history page; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelleTor.Desktop.Views;

public partial class HistoryPage : UserControl
{
    public HistoryPage() => InitializeComponent();
}
