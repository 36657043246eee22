/*
 * Code-behind for the connection view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelleTor.Desktop.Views;

public partial class ConnectionView : UserControl
{
    public ConnectionView() => InitializeComponent();
}
