/*
 * View model for the cloud connection panel. Refresh reads one status snapshot from ICloudAccess
 * and turns it into visibility flags and display texts. The pair, save-address and unpair commands
 * each call the cloud service and, only on success, call Refresh again. The SendData toggle works
 * the other way: a change made by the user is written to the cloud through OnSendDataChanged. The
 * shared _loading flag stops values that the code sets itself from being written back.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Core;
using VelleTor.Core.Cloud;
using VelleTor.Core.Localization;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

/// <summary>Buluta gönderimin bağlantı paneli.</summary>
public sealed partial class CloudPanelViewModel : ViewModelBase
{
    private readonly ICloudAccess _cloud;
    /// <summary>
    /// Set to true only while SendData is assigned from code, in Refresh or when rolling back a
    /// failed write, so OnSendDataChanged does not send that value to the cloud.
    /// </summary>
    private bool _loading;

    /// <summary>Gönderim anahtarı değişikliğinin uygulandığı son görev (ViewModelBase.RunAsync).</summary>
    internal Task SendDataApplied { get; private set; } = Task.CompletedTask;

    public CloudPanelViewModel(ICloudAccess cloud)
    {
        ArgumentNullException.ThrowIfNull(cloud);
        _cloud = cloud;
        // The constructor calls Refresh so every bound property shows the current status before
        // the view first reads it.
        Refresh();
    }

    /// <summary>Eşlemeyi bozmadan önce onay sorar; reddedilirse bozulmaz.</summary>
    public static Func<string, bool>? ConfirmUnpair { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    private string code = string.Empty;

    /// <summary>Bulut adresi yapılandırıldı mı.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPairing), nameof(IsOff))]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    private bool isConfigured;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPairing), nameof(ShowConnected))]
    private bool isPaired;

    /// <summary>
    /// The pairing form shows only when an address is configured and no pairing exists yet.
    /// </summary>
    public bool ShowPairing => IsConfigured && !IsPaired;
    public bool ShowConnected => IsPaired;
    public bool IsOff => !IsConfigured;

    [ObservableProperty] private string offText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveAddressCommand))]
    private string addressInput = string.Empty;

    [ObservableProperty] private string serverText = string.Empty;
    [ObservableProperty] private string organizationText = string.Empty;
    [ObservableProperty] private string heartbeatText = string.Empty;
    [ObservableProperty] private string historyText = string.Empty;

    [ObservableProperty] private string problemText = string.Empty;

    [ObservableProperty] private bool sendData;

    public void Refresh()
    {
        var s = _cloud.GetStatus();
        IsConfigured = s.Configured;
        IsPaired = s.Paired;

        // OffText stays empty once an address is configured. Without a configured address, a
        // rejected address gets the CLD-1002 message built from that address, and otherwise the
        // plain off text is shown.
        OffText = !s.Configured
            ? (s.AddressRejected ? Ui.Message(new LocalizedMessage("CLD-1002", s.Address)) : Ui.Get("Cloud_Off"))
            : string.Empty;

        ServerText = Ui.Format("Cloud_Server", ServerLabel(s.ServerName, s.ServerId));
        // When the organization name is blank, the shortened organization id is shown instead.
        OrganizationText = string.IsNullOrWhiteSpace(s.OrgName)
            ? Ui.Format("Cloud_Organization", Formats.ShortId(s.OrganizationId))
            : Ui.Format("Cloud_Company", s.OrgName);
        HeartbeatText = Ui.Format("Cloud_Heartbeat",
            s.LastSuccessUtc is { } at ? Formats.LocalTime(at) : Ui.Get("Cloud_Never"));
        HistoryText = HistoryLine(s);

        // A needed re-pairing outranks the last error code, so only one problem is shown at a
        // time.
        ProblemText = s.NeedsPairing
            ? Ui.Get("Cloud_NeedsPairing")
            : s.LastErrorCode is { } code
                ? Ui.Format("Cloud_LastProblem", Ui.Message(new LocalizedMessage(code)))
                : string.Empty;

        // The flag is cleared in finally so an exception during the assignment cannot leave
        // write-back turned off.
        _loading = true;
        try { SendData = s.SendData; }
        finally { _loading = false; }
    }

    /// <summary>Geçmiş aktarımının ilerleme satırı; eşleşme ya da geçmiş bilgisi yoksa boş.</summary>
    internal static string HistoryLine(CloudStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // The line is empty when there is no pairing, even if history data exists.
        if (!status.Paired || status.History is not { } history)
            return string.Empty;
        if (history.Done)
            return Ui.Format("Cloud_HistoryDone", history.Total);
        // A Total of 0 means the count is not known yet. For example, Sent 40 and Total 100 gives
        // the progress text, and if LastErrorCode is also set, the paused text is added after it.
        var line = history.Total == 0
            ? Ui.Get("Cloud_HistoryPreparing")
            : Ui.Format("Cloud_HistoryProgress", history.Sent, history.Total);
        return status.LastErrorCode is null
            ? line
            : $"{line} {Ui.Get("Cloud_HistoryPaused")}";
    }

    private static string ServerLabel(string? name, string? id)
        => string.IsNullOrWhiteSpace(name) ? Formats.ShortId(id) : $"{name} ({Formats.ShortId(id)})";

    /// <summary>Girilen kodla eşler; ardından kodu ekrandan siler ve paneli yeniler.</summary>
    [RelayCommand(CanExecute = nameof(CanPair))]
    private Task PairAsync()
        => RunAsync(async () =>
        {
            // The code is trimmed so spaces around a pasted code are not sent.
            var paired = await _cloud.PairAsync(Code.Trim());
            Code = string.Empty; // anahtar çoktan gitti, ekranda durmasın
            Refresh();
            SetStatus(StatusKind.Success, Ui.Format("Cloud_Paired", paired.ServerName ?? Formats.ShortId(paired.ServerId)));
        }, Ui.Get("Cloud_Pairing"));

    private bool CanPair() => IsConfigured && !string.IsNullOrWhiteSpace(Code);

    /// <summary>Adresi doğrular ve kaydeder; geçersizse kaydetmeden hata gösterir.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveAddress))]
    private void SaveAddress()
    {
        var address = AddressInput.Trim();
        // The address is checked before it is stored. On failure AddressInput is kept, so the user
        // can correct it.
        if (!CloudEndpoint.TryParse(address, out _))
        {
            SetStatus(StatusKind.Error, Ui.Message(new LocalizedMessage("CLD-1002", address)));
            return;
        }
        try
        {
            _cloud.SetApiBaseUrl(address);
        }
        catch (Exception ex) when (ex is VelleTor.Core.SdlException or IOException or UnauthorizedAccessException)
        {
            // An SdlException brings its own user message, while IO and access errors get a
            // generic not-saved text. Any other exception is not caught here.
            SetStatus(StatusKind.Error, ex is VelleTor.Core.SdlException s
                ? Ui.Message(s.UserMessage)
                : Ui.Get("Cloud_AddressNotSaved"));
            return;
        }
        // The input is cleared only after the address has been stored.
        AddressInput = string.Empty;
        Refresh();
        SetStatus(StatusKind.Success, Ui.Get("Cloud_AddressSaved"));
    }

    private bool CanSaveAddress() => !string.IsNullOrWhiteSpace(AddressInput);

    [RelayCommand]
    private void Unpair()
    {
        // When no ConfirmUnpair handler is set, the result is null and unpairing goes ahead. Only
        // an explicit false cancels it.
        if (ConfirmUnpair?.Invoke(Ui.Get("Cloud_UnpairConfirm")) == false) return;
        try
        {
            _cloud.Unpair();
        }
        catch (VelleTor.Core.SdlException ex)
        {
            SetStatus(StatusKind.Error, Ui.Message(ex.UserMessage));
            return;
        }
        Refresh();
        SetStatus(StatusKind.Success, Ui.Get("Cloud_Unpaired"));
    }

    private Task ApplySendDataAsync(bool value)
    {
        async Task Inner()
        {
            try
            {
                await _cloud.SetSendDataAsync(value);
            }
            catch
            {
                // Yazılamadıysa anahtar değişmedi: ekranda eski değerde kalsın.
                _loading = true;
                SendData = !value;
                _loading = false;
                // The exception is rethrown after the rollback so that RunAsync gets the failure
                // and the success status is not set.
                throw;
            }
            SetStatus(StatusKind.Success, value ? Ui.Get("Cloud_SendDataOn") : Ui.Get("Cloud_SendDataOff"));
        }
        return RunAsync(Inner, null);
    }

    partial void OnSendDataChanged(bool value)
    {
        // The task is kept in SendDataApplied so callers can await the write that the last user
        // toggle started.
        if (!_loading) SendDataApplied = ApplySendDataAsync(value);
    }
}
