/*
 * Wizard window whose title is formatted from the shared catalog in the active culture.
 */
using System.Windows;
using VelleTor.Core;

namespace VelleTor.Desktop.Views;

public partial class WizardWindow : Window
{
    public WizardWindow()
    {
        InitializeComponent();
        Title = ProductInfo.WindowTitle(Ui.Catalog, Ui.Culture);
    }
}
