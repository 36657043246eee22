using CommunityToolkit.Mvvm.Input;
using VelleTor.Backup.Targets;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

public sealed partial class TargetsPageViewModel : PageViewModel
{
    private readonly AppState _state;

    public TargetsPageViewModel(AppState state)
    {
        _state = state;
        Targets = new TargetsEditorViewModel(state);
        // The editor works on a copy, so unsaved edits never touch the live options in AppState.
        Targets.Load(state.CopyBackup());
    }

    public TargetsEditorViewModel Targets { get; }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Nothing is saved when validation fails; the editor's own message is shown as the error.
        if (!await Targets.ValidateAsync()) { SetStatus(StatusKind.Error, Targets.StatusText); return; }
        // Start again from a fresh copy of the stored options and apply the edits onto it.
        var options = _state.CopyBackup();
        Targets.Apply(options);
        // Záloha na neexistující cíl nemůže nikdy projít – radši ji vypnout.
        var disabled = DropRemovedTargets(options);
        // Saved before granting folder rights, so a failed grant never prevents the settings from
        // being stored.
        _state.SaveBackup(options);
        var permissionIssues = GrantLocalTargets(options);

        // Úloha, která by na žádný cíl neposílala, po uložení zálohovat přestane – varovat hned.
        var orphans = BackupJobRules.JobsWithoutTarget(options);
        // Only one warning is shown: switched-off jobs take precedence, then jobs without a
        // target, then folder rights.
        if (disabled.Count > 0)
            SetStatus(StatusKind.Warning, Ui.Format("Targets_JobsSwitchedOff", string.Join(", ", disabled)));
        else if (orphans.Count > 0)
            SetStatus(StatusKind.Warning, Ui.Format("Targets_JobsWithoutTarget", string.Join(", ", orphans)));
        else if (permissionIssues.Count > 0)
            SetStatus(StatusKind.Warning, Ui.Format("Targets_FolderGrantFailed", string.Join(", ", permissionIssues)));
        else
            SetStatus(StatusKind.Success, Ui.Get("Common_Saved"));
    });

    /// <summary>
    /// Vyjme z úloh cíle, které ze seznamu zmizely, a ty úlohy, co zůstaly bez jediného cíle, vypne.
    /// </summary>
    /// <returns>Jména úloh, které se musely vypnout – ať o tom mluví hláška pod tlačítkem.</returns>
    internal static List<string> DropRemovedTargets(BackupOptions options)
    {
        var targetIds = options.Targets.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        var disabled = new List<string>();
        // Jobs that had no targets to begin with are left untouched and are never switched off
        // here.
        foreach (var job in options.Jobs.Where(j => j.TargetIds.Count > 0))
        {
            // Ids are matched case-sensitively, so an id differing only in case counts as removed.
            job.TargetIds.RemoveAll(id => !targetIds.Contains(id));
            if (job.TargetIds.Count == 0)
            {
                job.Enabled = false;
                disabled.Add(job.Name);
            }
        }
        return disabled;
    }

    /// <summary>
    /// Složkám zapnutých lokálních cílů udělí službě právo zápisu.
    /// </summary>
    /// <returns>Které složky se povolit nepodařilo.</returns>
    private static List<string> GrantLocalTargets(BackupOptions options)
    {
        var failed = new List<string>();
        foreach (var target in options.Targets)
        {
            // Only enabled local-disk targets with a non-blank path get rights; other types need
            // no folder access.
            if (!target.Enabled || target.Type != TargetType.Local || string.IsNullOrWhiteSpace(target.Path)) continue;
            try { SqlSetupService.GrantFolderWrite(target.Path.Trim(), "NT SERVICE\\VelleTor"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Principal.IdentityNotMappedException or ArgumentException or NotSupportedException)
            { failed.Add(target.Path.Trim()); }
        }
        return failed;
    }
}
