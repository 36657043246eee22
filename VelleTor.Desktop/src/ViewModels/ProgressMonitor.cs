using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Core.Localization;
using VelleTor.Core.Scheduling;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// Calisan isin tek satir gorunumu.
/// </summary>
public sealed partial class RunningJobRow(string jobId, Func<RunningJobRow, Task>? cancel = null) : ObservableObject
{
    /// <summary>Isin kimligi.</summary>
    public string JobId { get; } = jobId;

    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    /// <summary>Hedef / adim / yuzde satiri.</summary>
    [ObservableProperty] public partial string DetailText { get; set; } = string.Empty;

    /// <summary>Tum plan icin yuzde.</summary>
    [ObservableProperty] public partial double OverallPercent { get; set; }

    /// <summary>Ayni satirdaki yuzde etiketi.</summary>
    [ObservableProperty] public partial string OverallText { get; set; } = string.Empty;

    public ObservableCollection<LiveLogLine> Lines { get; } = [];

    /// <summary>
    /// Canli gunluk blogunun gorunurlugu.
    /// </summary>
    [ObservableProperty] public partial bool ShowLines { get; set; }

    /// <summary>
    /// Progress satirlarini gunluk satirlarina ceviren yardimci. Son gorunen
    /// satiri bulup yalnizca ondan sonrakileri ekler; bulunamazsa liste bastan
    /// kurulur. En fazla 100 satir tutulur.
    /// </summary>
    internal void UpdateLines(IReadOnlyList<BackupProgressLine> lines)
    {
        var begin = 0;
        if (Lines.Count > 0)
        {
            var last = Lines[^1];
            var existing = -1;
            // Scan from the end so the newest match to the last shown line wins; lines sharing the
            // same timestamp and text resolve to the latest copy.
            for (var scan = lines.Count - 1; scan >= 0; scan--)
            {
                if (lines[scan].Ts != last.Ts || !string.Equals(lines[scan].Text, last.Text, StringComparison.Ordinal))
                    continue;
                existing = scan;
                break;
            }

            // If the last shown line is no longer in the incoming list, the window has moved past
            // it, so the list is rebuilt from scratch rather than risk duplicates or gaps.
            if (existing >= 0) begin = existing + 1;
            else Lines.Clear();
        }

        for (var i = begin; i < lines.Count; i++)
            Lines.Add(new LiveLogLine(lines[i].Ts.ToLocalTime().ToString("T", Ui.Culture), lines[i].Level, lines[i].Text, lines[i].Ts));

        while (Lines.Count > 100) Lines.RemoveAt(0);
    }

    /// <summary>Satiri progress kaydindan gunceller.</summary>
    internal void Update(BackupProgress progress)
    {
        UpdateLines(progress.Lines);
        Name = progress.JobName;
        DetailText = JobProgressText.Detail(progress);
        OverallPercent = JobProgressText.Overall(progress);
        // Metinde kesirsiz yuzde gosterilir; cubuk icin tam deger tutulur.
        OverallText = Ui.Format("Progress_Percent", Math.Floor(OverallPercent));
    }

    /// <summary>
    /// IsCancelling blocks a second request for the same row while one is waiting.
    /// </summary>
    private bool CanCancel => cancel is not null && !IsCancelling;

    // Cevap gelene kadar dugme devre disi kalir.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelCommand))] public partial bool IsCancelling { get; set; }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private Task CancelAsync() => cancel!(this);
}

public static class JobProgressText
{
    // Adimlarin tum ilerleme icindeki araligi: tarama %0-60, kontrol %60-80,
    // atma %80-95, kalan adimlar %95-100.
    private static (double From, double To) Range(BackupStep step) => step switch
    {
        BackupStep.Starting => (0, 0),
        BackupStep.SqlBackup => (0, 60),
        BackupStep.Verify => (60, 80),
        BackupStep.Package => (80, 95),
        _ => (95, 100),
    };

    /// <summary>Tum plan icin 0-100 yuzde; adim yuzdesi adimin aldigi araliga gomulur.</summary>
    public static double Overall(BackupProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // Without a count or a 1-based index there is nothing to place in the plan, so report 0
        // instead of dividing by zero or going negative.
        if (progress.Count <= 0 || progress.Index <= 0) return 0;
        var (from, to) = Range(progress.Step);
        var within = from + (to - from) * (progress.Percent ?? 0) / 100;
        // Overall worked example: plan item 2 of 4 in Verify at 50% gives within = 60 + 20*0.5 =
        // 70, so (1*100 + 70)/4 = 42.5. Each item takes an equal share of 100.
        return Math.Clamp(((progress.Index - 1) * 100 + within) / progress.Count, 0, 100);
    }

    /// <summary>Satirin ikinci satiri: hedef, sira ve adim.</summary>
    public static string Detail(BackupProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var step = Ui.Get($"Enum_BackupStep_{progress.Step}");
        // The Starting step never shows a step percentage.
        if (progress.Percent is { } percent && progress.Step != BackupStep.Starting) step = Ui.Format("Progress_StepPercent", step, percent);
        return progress.Database is null
            ? step
            : Ui.Format("Progress_Detail", progress.Database, progress.Index, progress.Count, step);
    }
}

/// <summary>
/// Calisan isleri progress kayitlarindan izler; <see cref="StaleAfter"/> suresince
/// guncellenmeyen kayit canli sayilmaz.
/// </summary>
public sealed partial class ProgressMonitor(BackupProgressFiles files, TriggerInbox? inbox = null) : ObservableObject
{
    /// <summary>
    /// Bu sureden uzun suredir guncellenmeyen kayit canli sayilmaz.
    /// </summary>
    internal static readonly TimeSpan StaleAfter = TimeSpan.FromHours(6);

    public ObservableCollection<RunningJobRow> Jobs { get; } = [];

    [ObservableProperty] public partial bool IsRunning { get; set; }

    /// <summary>Iptal onayi sorusu.</summary>
    public static Func<string, bool>? ConfirmCancel { get; set; }

    internal async Task CancelAsync(RunningJobRow row)
    {
        // A null ConfirmCancel means no prompt and the request goes ahead; only an explicit false
        // stops it.
        if (inbox is null || ConfirmCancel?.Invoke(Ui.Format("Progress_CancelConfirm", row.Name)) == false) return;

        row.IsCancelling = true;
        try
        {
            var cid = inbox.EnqueueCancel("backup", row.JobId, DateTimeOffset.UtcNow, TriggerInbox.CurrentUser());
            var waited = Stopwatch.StartNew();
            TriggerResponse? response;
            while ((response = inbox.TryTakeResponse(cid)) is null)
            {
                // Withdraw only while the request is still pending; once the service has picked it
                // up, keep polling for its answer with no time limit.
                if (inbox.IsPending(cid) && waited.Elapsed >= PickupTimeout)
                {
                    // After withdrawing, the response stays null, which is reported as not picked
                    // up.
                    inbox.Withdraw(cid);
                    break;
                }

                await Task.Delay(PollInterval);
            }

            CancelFinished?.Invoke(
                this,
                response is null
                    ? new CancelOutcome(false, Ui.Get("Progress_CancelNotPickedUp"))
                    : response.Accepted
                        ? new CancelOutcome(true, Ui.Format("Progress_Cancelled", row.Name))
                        : new CancelOutcome(
                            false,
                            Ui.Message(new LocalizedMessage(response.ErrorCode ?? "CORE-1013"))));
        }
        finally
        {
            // Re-enables the cancel button even when enqueueing or polling throws.
            row.IsCancelling = false;
        }
    }

    /// <summary>
    /// Settable so waits can be shortened; the values are static and shared by every monitor.
    /// </summary>
    internal static TimeSpan PickupTimeout { get; set; } = TimeSpan.FromSeconds(30);

    internal static TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(500);

    public event EventHandler<CancelOutcome>? CancelFinished;

    public event EventHandler? JobEnded;

    /// <summary>
    /// Servis calisiyorsa guncel progress kayitlarini okuyup satirlari esitler.
    /// </summary>
    public void Refresh(bool serviceRunning, DateTimeOffset nowUtc)
    {
        var current = serviceRunning
            ? (IReadOnlyList<BackupProgress>)
                [.. files.ReadAll().Where(p => nowUtc - p.UpdatedUtc < StaleAfter)]
            : [];
        Apply(current);
    }

    internal void Apply(IReadOnlyList<BackupProgress> current)
    {
        var removed = false;
        // Walk backwards so RemoveAt does not shift rows that are yet to be checked.
        for (var i = Jobs.Count - 1; i >= 0; i--)
        {
            if (current.Any(p => string.Equals(p.JobId, Jobs[i].JobId, StringComparison.Ordinal))) continue;
            Jobs.RemoveAt(i);
            removed = true;
        }

        foreach (var progress in current)
        {
            var row = Jobs.FirstOrDefault(r => string.Equals(r.JobId, progress.JobId, StringComparison.Ordinal));
            if (row is null)
            {
                // Without an inbox the row gets no cancel callback, so CanCancel stays false.
                row = new RunningJobRow(progress.JobId, inbox is null ? null : CancelAsync);
                Jobs.Add(row);
            }
            // Existing rows are updated in place so their log lines and cancelling state survive
            // each refresh.
            row.Update(progress);
        }

        IsRunning = Jobs.Count > 0;
        // Raised once per refresh however many rows went away, and only after IsRunning reflects
        // the new count.
        if (removed) JobEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Verilen is su an calisan isler arasinda mi.</summary>
    public bool IsJobRunning(string jobId) => Jobs.Any(r => string.Equals(r.JobId, jobId, StringComparison.Ordinal));
}

/// <summary>Iptal isteginin sonucu ve gosterilecek mesaj.</summary>
public sealed record CancelOutcome(bool Done, string Text);
