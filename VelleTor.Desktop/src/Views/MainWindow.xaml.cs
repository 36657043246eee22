/*
 * Main window that copies the view model's WindowTitle into its title whenever it changes. It also
 * calls Tick once a second until the window closes.
 */
using System.Windows;
using System.Windows.Threading;
using VelleTor.Desktop.ViewModels;

namespace VelleTor.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        Title = viewModel.WindowTitle;
        DataContext = viewModel;

        viewModel.PropertyChanged += (_, e) =>
        {
            if (string.Equals(e.PropertyName, nameof(MainViewModel.WindowTitle), StringComparison.Ordinal))
            {
                Title = viewModel.WindowTitle;
            }
        };

        // DispatcherTimer raises Tick on the UI thread, so Tick can touch bound state.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => viewModel.Tick();
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }
}
