/*
 * Code-behind for the notifications page; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelleTor.Desktop.Views;

public partial class NotificationsPage : UserControl
{
    public NotificationsPage() => InitializeComponent();
}
