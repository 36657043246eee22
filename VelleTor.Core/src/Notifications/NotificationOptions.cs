using System.Globalization;
using MimeKit;
using VelleTor.Core.Localization;

namespace VelleTor.Core.Notifications;

/// <summary>SMTP connection/authentication settings. The password is referenced by secret name.</summary>
public sealed class SmtpOptions
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public SmtpSecurity Security { get; set; } = SmtpSecurity.StartTls;
    public string? UserName { get; set; }
    public string? PasswordSecretName { get; set; }
    public string From { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 60;
}

/// <summary>Generic, decoupled notification settings used by immediate alerts and the daily summary.</summary>
public sealed class NotificationOptions
{
    public bool Enabled { get; set; }

    /// <summary>Name of this server shown in notification subjects; defaults to the host name.</summary>
    public string? ServerDisplayName { get; set; }

    /// <summary>Configured name or the host name when none is set.</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(ServerDisplayName) ? Environment.MachineName : ServerDisplayName;
    public SmtpOptions Smtp { get; set; } = new();
    public List<string> Recipients { get; set; } = new();

    /// <summary>Empty disables the daily summary.</summary>
    public string DailySummaryTime { get; set; } = "08:00";

    /// <summary>Itemized configuration problems for the notification settings page.</summary>
    public IReadOnlyList<LocalizedMessage> Validate()
    {
        // Disabled notifications report no issues, even when the settings are incomplete.
        if (!Enabled)
        {
            return Array.Empty<LocalizedMessage>();
        }

        var issues = new List<LocalizedMessage>();
        if (string.IsNullOrWhiteSpace(Smtp.Host))
        {
            issues.Add(new LocalizedMessage("CORE-3001"));
        }

        // This is the valid TCP port range; the default of 587 falls inside it.
        if (Smtp.Port is < 1 or > 65535)
        {
            issues.Add(new LocalizedMessage("CORE-3002", Smtp.Port.ToString(CultureInfo.InvariantCulture)));
        }

        // An empty From address yields the same "invalid address" issue as a malformed one, with
        // an empty value.
        if (!IsAddress(Smtp.From))
        {
            issues.Add(new LocalizedMessage("CORE-3003", Smtp.From));
        }

        if (Recipients.Count == 0)
        {
            issues.Add(new LocalizedMessage("CORE-3004"));
        }

        // Each bad recipient gets its own issue, so the list can hold several entries with the
        // same code.
        foreach (var recipient in Recipients.Where(r => !IsAddress(r)))
        {
            issues.Add(new LocalizedMessage("CORE-3003", recipient));
        }

        // A blank time is allowed and turns the summary off; any other value must be strict
        // 24-hour HH:mm, so "8:00" fails while " 08:00 " passes after trimming.
        if (!string.IsNullOrWhiteSpace(DailySummaryTime) && !TryParseTime(DailySummaryTime, out _))
        {
            issues.Add(new LocalizedMessage("CORE-3005", DailySummaryTime));
        }

        return issues;
    }

    /// <summary>Parses the culture-independent daily-summary time of day.</summary>
    /// <param name="value">Time in the configured 24-hour <c>HH:mm</c> format.</param>
    /// <param name="time">Receives the parsed time when valid.</param>
    public static bool TryParseTime(string value, out TimeOnly time) =>
        TimeOnly.TryParseExact(value.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    /// <summary>
    /// The '@' check rejects values that MimeKit parses as a bare name with no domain part.
    /// </summary>
    private static bool IsAddress(string value) =>
        !string.IsNullOrWhiteSpace(value) && MailboxAddress.TryParse(value, out var parsed) && parsed.Address.Contains('@');
}
