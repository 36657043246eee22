using System.Windows;
using Microsoft.Win32;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Desktop.ViewModels;
using VelleTor.Desktop.Views;

namespace VelleTor.Desktop;

/// <summary>
/// The desktop's start: loads the agent's data root, sets the language, and opens the setup wizard
/// when there is no configuration yet, the main window otherwise. The view-models' dialog hooks are
/// wired to the real dialogs here. <c>--screenshots &lt;folder&gt; [language] [texts file]</c>
/// renders the sample screens instead.
/// </summary>
public partial class App : Application
{
    private AppState _state = null!;
    private DesktopLicensing _licensing = null!;
    private readonly SqlSetupService _sql = new();
    private readonly AgentServiceControl _service = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        WireDialogs();
        if (e.Args is ["--screenshots", var folder, ..])
        {
            Screenshots.Render(folder, e.Args.Length > 2 ? e.Args[2] : "en", e.Args.Length > 3 ? e.Args[3] : null);
            Shutdown();
            return;
        }

        _state = AppState.Load(new AgentPaths());
        _licensing = new DesktopLicensing(_state);
        Ui.SetLanguage(_state.Config.Language);
        if (_state.HasConfig)
            OpenMain();
        else
            OpenWizard();
    }

    /// <summary>The setup wizard; a language change opens it again in the new language.</summary>
    private void OpenWizard()
    {
        // The wizard's job step gives the free plan's advice, so the advisor is set before it
        // opens, as the main window's view-model sets it.
        _state.FreePlan ??= FreePlanAdvisor.ForPaths(_state.Paths, () => _licensing.Current);
        var wizard = new WizardViewModel(_state, _sql, _service);
        var window = new WizardWindow { DataContext = wizard };
        var replaced = false;
        wizard.Welcome.LanguageChanged += (_, _) =>
        {
            Ui.SetLanguage(_state.Config.Language);
            replaced = true;
            OpenWizard();
            window.Close();
        };
        wizard.Completed += (_, _) =>
        {
            replaced = true;
            OpenMain();
            window.Close();
        };
        // Closing the wizard without finishing ends the program.
        window.Closed += (_, _) => { if (!replaced) Shutdown(); };
        MainWindow = window;
        window.Show();
    }

    private void OpenMain()
    {
        var window = new MainWindow(new MainViewModel(_state, _sql, _service, _licensing));
        window.Closed += (_, _) => Shutdown();
        MainWindow = window;
        window.Show();
    }

    /// <summary>The dialogs the view-models ask for through their static hooks.</summary>
    private static void WireDialogs()
    {
        BackupsViewModel.ShowDialog = vm => Show(new JobDialog(vm));
        BackupsViewModel.Confirm = Confirm;
        BackupsViewModel.ShowPermissionNotice = (notice, continueText) =>
            Show(new PermissionPromptDialog(new PermissionPromptViewModel(notice, continueText)));
        TargetsEditorViewModel.ShowDialog = vm => Show(new TargetDialog(vm));
        LicenseViewModel.ConfirmRemove = Confirm;
        CloudPanelViewModel.ConfirmUnpair = Confirm;
        ProgressMonitor.ConfirmCancel = Confirm;
        HistoryViewModel.PickExportFile = name =>
        {
            var dialog = new SaveFileDialog { FileName = name, DefaultExt = ".txt", Filter = "*.txt|*.txt" };
            return dialog.ShowDialog(Owner()) == true ? dialog.FileName : null;
        };
    }

    private static bool Show(Window dialog)
    {
        dialog.Owner = Owner();
        return dialog.ShowDialog() == true;
    }

    private static bool Confirm(string question)
        => MessageBox.Show(question, ProductInfo.Name, MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes;

    /// <summary>The window a dialog belongs to: the active one, else the main window.</summary>
    private static Window? Owner()
        => Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Current.MainWindow;
}
