using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Core;
using VelleTor.Core.Cloud;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The Account page: the license in view, the field that takes a short key or a signed file, the
/// buy and support links, and removing the license through the cloud release.
/// </summary>
/// <remarks>
/// The tasks are small: they read or change the license and map its answer to wording.
/// </remarks>
public sealed partial class LicenseViewModel : PageViewModel
{
    private readonly AppState _state;
    private readonly ILicenseAccess _license;

    [ObservableProperty]
    private string _planText = string.Empty;

    [ObservableProperty]
    private string _modulesText = string.Empty;

    [ObservableProperty]
    private string _expiresText = string.Empty;

    [ObservableProperty]
    private string _sourceText = string.Empty;

    [ObservableProperty]
    private string _stateText = string.Empty;

    [ObservableProperty]
    private StatusKind _stateKind = StatusKind.None;

    [ObservableProperty]
    private bool _isFree;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    private bool _hasLicense;

    /// <summary>
    /// What the owner is asked before a license is removed (the caller may set it); when it answers
    /// no, nothing is taken down. Without it, the license is removed unasked.
    /// </summary>
    public static Func<string, bool>? ConfirmRemove { get; set; }

    /// <summary>The key or the signed license, as the owner typed it.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private string _keyInput = string.Empty;

    /// <summary>Creates the page and loads the license in view.</summary>
    /// <param name="state">The shared application settings.</param>
    /// <param name="license">The license reader.</param>
    public LicenseViewModel(AppState state, ILicenseAccess license)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(license);
        _state = state;
        _license = license;
        // The page loads at creation and again each time it is shown, so a license changed
        // elsewhere shows on return.
        Refresh();
    }

    /// <summary>The cloud account the products are bought in (shared application settings).</summary>
    public Uri OrderUrl
    {
        get { return _state.OrderUrl; }
    }

    /// <summary>The VelleTor Cloud questions page.</summary>
    public Uri SupportUrl
    {
        get { return _state.SupportUrl; }
    }

    /// <inheritdoc />
    public override Task OnShownAsync()
    {
        Refresh();
        return Task.CompletedTask;
    }

    /// <summary>Loads what the in-box license says.</summary>
    public void Refresh()
    {
        LicenseState state = _license.Current;
        PlanText = ProductInfo.PlanName(Ui.Catalog, Ui.Culture, state.Plan);
        // An empty module list shows a dash rather than an empty field.
        ModulesText = state.Modules.Count == 0
            ? "–"
            : string.Join(", ", state.Modules.Select(ModuleName));
        // A date wins when there is one; with no date a paid plan reads as never ending and the
        // free plan as having no license at all.
        ExpiresText = state.ExpiresAt is { } end
            ? Day(end, Ui.Culture)
            : state.Plan != PlanType.Free
                ? Ui.Get("License_NoEnd")
                : Ui.Get("License_NoLicense");
        SourceText = state.Source switch
        {
            LicenseSource.Key => Ui.Get("License_SourceKey"),
            LicenseSource.Cloud => Ui.Get("License_SourceCloud"),
            _ => Ui.Get("License_SourceNone"),
        };
        // IsFree follows the plan alone, so a license file on the free plan is both free and
        // removable.
        IsFree = state.Plan == PlanType.Free;
        // Removal is offered only while a license comes from a file or the cloud; changing
        // HasLicense re-evaluates RemoveCommand.
        HasLicense = state.Source != LicenseSource.None;
        (StatusKind kind, string text) = Describe(state);
        StateKind = kind;
        StateText = text;
    }

    /// <summary>
    /// What the in-box license is right now, for the banner: free, active, in grace, expired,
    /// unrestricted or invalid, with its days where it has them.
    /// </summary>
    /// <param name="state">What the license reader says.</param>
    /// <returns>The status to draw, and the words to draw.</returns>
    internal static (StatusKind Kind, string Text) Describe(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        switch (state.Status)
        {
            case LicenseStatus.Active:
                return (StatusKind.Success, Ui.Get("License_StateActive"));
            case LicenseStatus.Grace:
                // Grace takes two dates, the expiry and the end of grace, in that order, as the
                // catalogued reason's arguments.
                return (
                    StatusKind.Warning,
                    Ui.Message(
                        new LocalizedMessage(
                            "LIC-1003",
                            Iso(state.ExpiresAt),
                            Iso(state.GraceEndsAt)
                        )
                    )
                );
            case LicenseStatus.Expired:
                return (
                    StatusKind.Warning,
                    Ui.Message(new LocalizedMessage("LIC-1002", Iso(state.ExpiresAt)))
                );
            case LicenseStatus.WrongServer:
                return (
                    StatusKind.Warning,
                    Ui.Message(new LocalizedMessage("LIC-1004"))
                );
            case LicenseStatus.InvalidKey:
                return (StatusKind.Warning, Ui.Get("License_StateInvalid"));
            // Any status not listed here, the free one included, draws no colour and reads as
            // free.
            default:
                return (StatusKind.None, Ui.Get("License_StateFree"));
        }
    }

    /// <summary>The name a module has in the page, from the one catalog.</summary>
    /// <param name="id">The module's identifier.</param>
    private static string ModuleName(string id)
    {
        // Unknown identifiers are shown as they stand, so a new module appears by its raw id until
        // the catalog names it.
        return id switch
        {
            "backup" => Ui.Get("License_ModuleBackup"),
            "analysis" => Ui.Get("License_ModuleAnalysis"),
            _ => id,
        };
    }

    /// <summary>The day of an "as of", as the culture writes one.</summary>
    /// <param name="value">When.</param>
    /// <param name="culture">The culture.</param>
    private static string Day(DateTimeOffset value, CultureInfo culture)
    {
        // The date is taken in UTC before formatting, so the day shown does not shift with the
        // machine's time zone.
        return value.UtcDateTime.ToString("d", culture);
    }

    /// <summary>The day of an optional "as of", in the invariant yyyy-MM-dd form.</summary>
    /// <param name="value">When, or none.</param>
    /// <remarks>The form a catalogued license reason carries its dates in; empty when there is none.</remarks>
    private static string Iso(DateTimeOffset? value)
    {
        // Catalogued reasons carry dates in the invariant form, so an expiry at 2025-03-01 23:30
        // UTC reads "2025-03-01" in every culture; a missing date gives an empty argument.
        return value is { } at
            ? at.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    private bool CanActivate()
    {
        // Blank or whitespace-only input keeps Activate disabled; KeyInput changes re-evaluate it.
        return !string.IsNullOrWhiteSpace(KeyInput);
    }

    /// <summary>Takes the key or the signed license in, through the licensing reader, then the cloud tie.</summary>
    [RelayCommand(CanExecute = nameof(CanActivate))]
    private Task ActivateAsync()
    {
        return RunAsync(
            async () =>
            {
                // A reader that does not take keys still takes the short form, so only a long
                // signed license is turned away here, before any call is made.
                if (!_license.AcceptsKeys && !ShortLicenseKey.IsShortForm(KeyInput))
                {
                    SetStatus(StatusKind.Warning, Ui.Get("License_NoKeysYet"));
                    return;
                }
                LicenseActivation answer = await _license
                    .ActivateAsync(KeyInput.Trim());
                // The field is cleared and the page reloaded before the banner is set, so the
                // banner's wording comes after Refresh and is not replaced by it.
                KeyInput = string.Empty;
                Refresh();
                string message = Ui.Format(
                    "License_Activated",
                    ProductInfo.PlanName(Ui.Catalog, Ui.Culture, answer.State.Plan)
                );
                // Any cloud status other than Linked or Unreachable counts as success with the
                // plain message, since the license itself was taken in either way.
                switch (answer.CloudStatus)
                {
                    case CloudActivationStatus.Confirmed:
                        SetStatus(StatusKind.Success, message + " " + Ui.Get("License_CloudLinked"));
                        break;
                    case CloudActivationStatus.Unreachable:
                        SetStatus(
                            StatusKind.Warning,
                            message + " " + Ui.Get("License_CloudUnreachable")
                        );
                        break;
                    default:
                        SetStatus(StatusKind.Success, message);
                        break;
                }
            },
            Ui.Get("License_Activating")
        );
    }

    /// <summary>
    /// Removes the license, taking the cloud side with it, and says what the cloud answered. Confirmed
    /// first when a confirmation is set.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasLicense))]
    private Task RemoveAsync()
    {
        // Only an explicit "no" stops the removal; when ConfirmRemove is unset the
        // null-conditional yields null, which is not false, so the license is removed unasked.
        if (ConfirmRemove?.Invoke(Ui.Get("License_RemoveConfirm")) == false)
        {
            return Task.CompletedTask;
        }
        return RunAsync(
            async () =>
            {
                LicenseDeactivation answer = await _license
                    .DeactivateAsync();
                // Refresh runs before the cloud answer is worded, so the page already shows the
                // removed license whatever the cloud said; a refused or unreachable release is
                // only a warning.
                Refresh();
                (StatusKind kind, string text) = ReleaseText(answer.CloudAnswer);
                SetStatus(kind, text);
            },
            Ui.Get("License_Removing")
        );
    }

    /// <summary>
    /// What the cloud answered about releasing the activations, as the banner says it. The words are
    /// this page's, from the catalog.
    /// </summary>
    /// <param name="answer">What the cloud answered to the release.</param>
    internal static (StatusKind Kind, string Text) ReleaseText(CloudReleaseAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        switch (answer.Status)
        {
            case CloudReleaseStatus.Released:
                return (
                    StatusKind.Success,
                    Ui.Format("License_Released", answer.Released) + " " + Ui.Get("License_Removed")
                );
            case CloudReleaseStatus.Unreachable:
                return (StatusKind.Warning, Ui.Get("License_ReleaseUnreachable"));
            case CloudReleaseStatus.Refused:
                return (
                    StatusKind.Warning,
                    Ui.Format(
                        "License_ReleaseRefused",
                        answer.Error is { } reason ? Ui.Message(reason) : string.Empty
                    )
                );
            // Any other release status still counts as removed, with no cloud wording.
            default:
                return (StatusKind.Success, Ui.Get("License_Removed"));
        }
    }

    /// <summary>Opens the cloud account in the browser.</summary>
    [RelayCommand]
    private void Buy()
    {
        ExternalLinks.Open(OrderUrl);
    }

    /// <summary>Opens the VelleTor Cloud questions page in the browser.</summary>
    [RelayCommand]
    private void Support()
    {
        ExternalLinks.Open(SupportUrl);
    }
}
