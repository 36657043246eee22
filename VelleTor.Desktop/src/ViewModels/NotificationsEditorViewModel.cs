/*
 * Edits the notification settings: Load copies stored NotificationOptions into bindable fields,
 * and Build turns them back into options, trimming text and splitting the recipients. Apply writes
 * the built options onto the shared config and stores the password in the vault. ValidateAsync
 * checks the built options and shows only the first error. SendTestAsync sends a test mail through
 * a throwaway outbox file using the password typed in the box, so nothing needs saving first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging.Abstractions;
using VelleTor.Core.Notifications;
using VelleTor.Core.Results;
using VelleTor.Desktop.Services;
using StatusKind = VelleTor.Desktop.Services.StatusKind;

namespace VelleTor.Desktop.ViewModels;

public sealed partial class NotificationsEditorViewModel(AppState state) : EditorViewModel
{
    /// <summary>
    /// Vault key for the SMTP password. Load checks it, Apply writes it, and SendTestAsync maps it
    /// to the typed password in its resolver.
    /// </summary>
    public const string PasswordSecretName = "smtp.password";

    public static IReadOnlyList<SmtpSecurity> SecurityOptions { get; } =
        [SmtpSecurity.None, SmtpSecurity.StartTls, SmtpSecurity.SslOnConnect];

    [ObservableProperty]
    public partial bool Enabled { get; set; }

    [ObservableProperty]
    public partial string Host { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int Port { get; set; } = 587;

    [ObservableProperty]
    public partial SmtpSecurity Security { get; set; }

    [ObservableProperty]
    public partial string UserName { get; set; } = string.Empty;

    /// <summary>
    /// Stored in the vault as <c>smtp.password</c>.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasStoredPassword { get; set; }

    [ObservableProperty]
    public partial string From { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Recipients { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool DailySummary { get; set; } = true;

    [ObservableProperty]
    public partial string DailySummaryTime { get; set; } = "08:00";

    /// <summary>The time grid, shared with the job schedule editor.</summary>
    public IReadOnlyList<string> Times => JobScheduleEditor.Times;

    public void Load(NotificationOptions options)
    {
        Enabled = options.Enabled;
        Host = options.Smtp.Host;
        Port = options.Smtp.Port;
        Security = options.Smtp.Security;
        // A null user name becomes empty so the bindings never see null. Build turns a blank name
        // back into null.
        UserName = options.Smtp.UserName ?? string.Empty;
        From = options.Smtp.From;
        // Recipients are edited as one string, so ["a@x", "b@y"] shows as "a@x; b@y".
        Recipients = string.Join("; ", options.Recipients);
        // A blank stored time means the summary is off. The box still shows 08:00, so switching it
        // back on has a default.
        DailySummary = !string.IsNullOrWhiteSpace(options.DailySummaryTime);
        DailySummaryTime = string.IsNullOrWhiteSpace(options.DailySummaryTime) ? "08:00" : options.DailySummaryTime;
        // Only whether a secret exists is read; the stored password itself is never loaded into
        // Password.
        HasStoredPassword = state.HasSecret(PasswordSecretName);
    }

    public NotificationOptions Build()
    {
        // A blank user name drops both the user name and the secret reference. Recipients split on
        // comma, semicolon or space with empty entries dropped, so "a@x; b@y," gives [a@x, b@y].
        // ServerDisplayName is carried over from the current config because this editor has no
        // field for it.
        return new NotificationOptions
        {
            Enabled = Enabled,
            Smtp = new SmtpOptions
            {
                Host = Host.Trim(),
                Port = Port,
                Security = Security,
                UserName = string.IsNullOrWhiteSpace(UserName) ? null : UserName.Trim(),
                PasswordSecretName = string.IsNullOrWhiteSpace(UserName) ? null : PasswordSecretName,
                From = From.Trim(),
            },
            Recipients = Recipients.Split([',', ';', ' '], System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList(),
            DailySummaryTime = DailySummary ? DailySummaryTime : string.Empty,
            ServerDisplayName = state.Config.Notifications.ServerDisplayName,
        };
    }

    /// <summary>Stages the options onto the shared config.</summary>
    public void Apply()
    {
        state.Config.Notifications = Build();
        // The password is stored only when a user name is set, matching Build, which references
        // the secret only in that case.
        if (!string.IsNullOrWhiteSpace(UserName))
        {
            state.SetSecretIfGiven(PasswordSecretName, Password);
        }
    }

    public override Task<bool> ValidateAsync()
    {
        var errors = Build().Validate();
        if (errors.Count > 0)
        {
            // Only the first error is shown, even when several are found.
            SetStatus(StatusKind.Error, Ui.Message(errors[0]));
            return Task.FromResult(false);
        }

        ClearStatus();
        return Task.FromResult(true);
    }

    /// <summary>
    /// A test must reach a mailbox, so it builds the options already enabled
    /// and only skips the save.
    /// </summary>
    [RelayCommand]
    private Task SendTestAsync()
        => RunAsync(async () =>
        {
            var options = Build();
            // Enabling only this copy lets validation and sending treat it as live without
            // changing the editor's Enabled flag or the config.
            options.Enabled = true;

            var errors = options.Validate();
            if (errors.Count > 0)
            {
                SetStatus(StatusKind.Error, Ui.Message(errors[0]));
                return;
            }

            // The password is taken from this box rather than from the vault,
            // since it may not have been saved yet.
            var resolver = state.Resolver(new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                [PasswordSecretName] = Password,
            });

            var composer = new EmailComposer(Ui.Catalog, () => Ui.Culture, options.DisplayName);
            // GetTempFileName creates an empty file, whose path serves as the outbox queue for
            // this one send.
            var queue = System.IO.Path.GetTempFileName();
            try
            {
                using var outbox = new OutboxNotifier(
                    queue, options, new SmtpMailTransport(options.Smtp, resolver), System.TimeProvider.System, NullLogger.Instance);
                // The using declaration disposes the outbox before the finally block runs, so its
                // files are released before deletion.
                await outbox.SendNowAsync(composer.Test(), System.Threading.CancellationToken.None);
            }
            finally
            {
                // Removes the queue and its -wal and -shm companions. File.Delete does not throw
                // for files that do not exist.
                foreach (var file in (string[])[queue, queue + "-wal", queue + "-shm"])
                {
                    System.IO.File.Delete(file);
                }
            }

            // Reached only when the send did not throw. Errors leave the lambda and go to
            // RunAsync.
            SetStatus(StatusKind.Success, Ui.Format("Notifications_TestSent", string.Join(", ", options.Recipients)));
        }, Ui.Get("Notifications_Sending"));
}
