/*
 * Code-behind for the backups page; it only loads its XAML.
 */
using System.Windows.Controls;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class BackupsPage : UserControl
{
    public BackupsPage() => InitializeComponent();
}
