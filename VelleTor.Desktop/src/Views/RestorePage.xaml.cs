/*
 * Code-behind for the restore page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace VelleTor.Desktop.Views;

public partial class RestorePage : UserControl
{
    public RestorePage() => InitializeComponent();
}
