/*
 * Code-behind for the settings page; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage() => InitializeComponent();
}
