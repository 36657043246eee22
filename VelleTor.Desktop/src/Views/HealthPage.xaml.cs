/*
 * Code-behind for the health page; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelleTor.Desktop.Views;

public partial class HealthPage : UserControl
{
    public HealthPage() => InitializeComponent();
}
