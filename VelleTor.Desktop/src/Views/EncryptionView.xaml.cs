/*
 * Code-behind for the encryption view; it only loads its XAML.
 */
using System.Windows.Controls;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class EncryptionView : UserControl
{
    public EncryptionView() => InitializeComponent();
}
