using System.Globalization;
using System.Net;
using System.Text;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;

namespace VelleTor.Core.Notifications;

/// <summary>
/// Builds notification messages in the operator's configured UI language and in the host local time.
/// </summary>
public sealed class EmailComposer
{
    public EmailComposer(
        MessageCatalog catalog,
        Func<CultureInfo> language,
        string serverName,
        TimeZoneInfo? timeZone = null)
    {
        _catalog = catalog;
        _language = language;
        _serverName = serverName;
        // With no zone given, times follow the host's local zone, including its daylight-saving
        // changes.
        _zone = timeZone ?? TimeZoneInfo.Local;
    }

    private readonly MessageCatalog _catalog;
    private readonly Func<CultureInfo> _language;
    private readonly string _serverName;
    private readonly TimeZoneInfo _zone;

    /// <summary>Failure, interruption or cancellation of one job execution.</summary>
    public Notification Failure(IReadOnlyList<JobResult> results) => Compose(
        NotificationKind.Failure,
        T("CORE-2001", _serverName),
        Array.Empty<string>(),
        results);

    /// <summary>Producer alerts and standalone watchdog notifications.</summary>
    public Notification Alert(NotificationKind kind, LocalizedMessage subject, IReadOnlyList<LocalizedMessage> lines)
        => Compose(kind, T(subject), lines.Select(T).ToList(), Array.Empty<JobResult>());

    /// <summary>
    /// Optional daily digest. Success rows are included only here, never in failure notifications.
    /// </summary>
    public Notification DailySummary(IReadOnlyList<JobResult> results, DateTimeOffset nowUtc)
    {
        // The date in the subject is the calendar day in the configured zone, not in UTC, so a
        // summary sent shortly after local midnight carries the local date.
        var day = TimeZoneInfo.ConvertTime(nowUtc, _zone).ToString("d", Culture);
        var intro = new List<string>();
        // An empty result list still sends a summary, with a "nothing ran" line instead of the
        // counts.
        if (results.Count == 0)
        {
            intro.Add(T("CORE-2007"));
        }
        else
        {
            // Failed, interrupted and cancelled results are counted together as one figure; any
            // status other than success or warning belongs in that third count.
            intro.Add(T("CORE-2005",
                Count(results, JobStatus.Success),
                Count(results, JobStatus.Warning),
                Count(results, JobStatus.Failed, JobStatus.Interrupted, JobStatus.Cancelled)));
        }

        return Compose(NotificationKind.DailySummary, T("CORE-2002", _serverName, day), intro, results);
    }

    /// <summary>Connection test message.</summary>
    public Notification Test() => Compose(
        NotificationKind.Test,
        T("CORE-2003", _serverName),
        new[] { T("CORE-2004") },
        Array.Empty<JobResult>());

    /// <summary>The UI culture currently selected by the operator.</summary>
    private CultureInfo Culture => _language();

    /// <summary>
    /// Builds the subject, plain-text body (used by the file notifier) and HTML body
    /// (colour-coded status). Result descriptions are rendered in the current culture where possible.
    /// </summary>
    private Notification Compose(
        NotificationKind kind,
        string subject,
        IReadOnlyList<string> intro,
        IReadOnlyList<JobResult> results)
    {
        var text = new StringBuilder();
        var html = new StringBuilder();
        html.Append("<!doctype html><html><body style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222\">");
        html.Append("<h2 style=\"font-size:18px\">").Append(Encode(subject)).Append("</h2>");

        foreach (var paragraph in intro)
        {
            text.AppendLine(paragraph).AppendLine();
            html.Append("<p>").Append(Encode(paragraph)).Append("</p>");
        }

        // The table is written only when there are results, so alerts and the test message carry
        // just the intro paragraphs.
        if (results.Count > 0)
        {
            html.Append("<table cellpadding=\"6\" style=\"border-collapse:collapse;border:1px solid #ccc\">");
            // Rows are ordered by finish time regardless of the input order; equal times keep
            // their input order.
            foreach (var item in results.OrderBy(r => r.FinishedUtc))
            {
                var when = TimeZoneInfo.ConvertTime(item.FinishedUtc, _zone).ToString("g", Culture);
                var label = StatusLabel(item.Status);
                var subjectText = item.Subject is null ? $"{item.Module}/{item.Job}" : $"{item.Module}/{item.Job} · {item.Subject}";
                var description = DescriptionFor(item);
                // The plain-text line is built with the invariant culture; the date is already
                // formatted in the operator's culture above.
                text.AppendLine(CultureInfo.InvariantCulture, $"[{label}] {when}  {subjectText}");
                text.Append("    ").AppendLine(description);

                // Any status other than success or warning, including interrupted, is shown in
                // red.
                var colour = item.Status switch
                {
                    JobStatus.Success => "#1a7f37",
                    JobStatus.Warning => "#9a6700",
                    _ => "#cf222e"
                };
                html.Append("<tr style=\"border-top:1px solid #ccc\">")
                    .Append("<td style=\"color:").Append(colour).Append(";font-weight:bold;white-space:nowrap\">").Append(Encode(label)).Append("</td>")
                    .Append("<td style=\"white-space:nowrap\">").Append(Encode(when)).Append("</td>")
                    .Append("<td>").Append(Encode(subjectText)).Append("<br>").Append(Encode(description)).Append("</td>")
                    .Append("</tr>");
            }
            html.Append("</table>");
            text.AppendLine();
        }

        // The footer names the host machine even when a display name is set for the subject.
        var footer = T("CORE-2006", Environment.MachineName);
        text.AppendLine("--").AppendLine(footer);
        html.Append("<p style=\"color:#666;font-size:12px\">").Append(Encode(footer)).Append("</p></body></html>");

        // Redaction runs on the finished subject and bodies, so it also covers the job
        // descriptions and message arguments copied in above.
        return new Notification(
            kind,
            VelleTor.Core.Security.SecretRedactor.Redact(subject),
            VelleTor.Core.Security.SecretRedactor.Redact(text.ToString()),
            VelleTor.Core.Security.SecretRedactor.Redact(html.ToString()));
    }

    /// <summary>The result description in the notification's culture; falls back to the stored snapshot text.</summary>
    private string DescriptionFor(JobResult result)
    {
        // A description stored in the operator's language is used as is, without reformatting.
        if (string.Equals(result.Language, Culture.Name, StringComparison.OrdinalIgnoreCase))
        {
            return result.Description;
        }

        var message = new LocalizedMessage(result.MessageCode, result.MessageArgs);
        var text = _catalog.Format(message, Culture);
        // The catalog result is treated as a miss when it equals the message's own string form,
        // which is taken to mean the code is unknown; the stored snapshot text is then used.
        return !ReferenceEquals(text, message.ToString()) && text != message.ToString()
            ? text
            : result.Description;
    }

    /// <summary>Localised label for a <see cref="JobStatus"/>.</summary>
    private string StatusLabel(JobStatus status) => T(status switch
    {
        JobStatus.Success => "CORE-2101",
        JobStatus.Warning => "CORE-2102",
        JobStatus.Failed => "CORE-2103",
        JobStatus.Cancelled => "CORE-2104",
        _ => "CORE-2105"
    });

    /// <summary>Counts results whose status matches any of <paramref name="statuses"/>.</summary>
    private static string Count(IReadOnlyList<JobResult> results, params JobStatus[] statuses)
        => results.Count(r => statuses.Contains(r.Status)).ToString(CultureInfo.InvariantCulture);

    /// <summary>Formats a localized message in the current UI language.</summary>
    private string T(string code, params string[] args)
        => _catalog.Format(new LocalizedMessage(code, args), Culture);

    /// <summary>Formats a localized message object in the current UI language.</summary>
    private string T(LocalizedMessage message)
        => _catalog.Format(message, Culture);

    /// <summary>
    /// Every value passed into the HTML goes through this, including the localized labels and the
    /// footer.
    /// </summary>
    private static string Encode(string value) => WebUtility.HtmlEncode(value);
}

/// <summary>Final notification message handed to a transport.</summary>
public sealed record Notification(
    NotificationKind Kind,
    string Subject,
    string TextBody,
    string HtmlBody);
