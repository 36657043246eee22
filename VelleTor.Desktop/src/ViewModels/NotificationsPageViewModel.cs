/*
 * Backs the notifications settings page: an editor loaded from the app state's notification
 * config, whose save command validates, applies the edits, persists the state and reports the
 * outcome.
 */
using CommunityToolkit.Mvvm.Input;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

public sealed partial class NotificationsPageViewModel : PageViewModel
{
    private readonly AppState _state;

    public NotificationsPageViewModel(AppState state)
    {
        _state = state;
        Notifications = new NotificationsEditorViewModel(state);
        Notifications.Load(state.Config.Notifications);
    }

    public NotificationsEditorViewModel Notifications { get; }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // When validation fails, nothing is applied or saved, and the editor's own status text is
        // shown as the page error.
        if (!await Notifications.ValidateAsync()) { SetStatus(StatusKind.Error, Notifications.StatusText); return; }
        Notifications.Apply();
        _state.Save();
        SetStatus(StatusKind.Success, Ui.Get("Common_Saved"));
    });
}
