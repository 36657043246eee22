/*
 * Code-behind for the notifications view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelleTor.Desktop.Views;

public partial class NotificationsView : UserControl
{
    public NotificationsView() => InitializeComponent();
}
