/*
 * Code-behind for the welcome view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace VelleTor.Desktop.Views;

public partial class WelcomeView : UserControl
{
    public WelcomeView() => InitializeComponent();
}
