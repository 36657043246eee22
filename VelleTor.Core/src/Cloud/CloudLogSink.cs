using System.Globalization;
using System.Text.RegularExpressions;
using Serilog.Core;
using Serilog.Events;

namespace VelleTor.Core.Cloud;

/// <summary>
/// Die weiche Log-Anbindung zur Cloud: ein serilog-Anschluss neben den anderen.
/// Warnungen/Fehler wandern in den Hinweis-Puffer; Eintraege des eigenen Cloud-
/// Namensraums VelleTor.Cloud* gehen nicht hinein — kein Rueckkopplungseffekt des
/// eigenen Versands.
/// </summary>
public sealed class CloudLogSink : ILogEventSink
{
    public const string CloudSourcePrefix = "VelleTor.Cloud";

    private CloudLogFeed _feed;

    public CloudLogSink(CloudLogFeed feed)
    {
        _feed = feed;
    }

    public void Emit(LogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        // Information and lower never enter the feed; a disabled feed skips all the work below.
        if (!_feed.Enabled || logEvent.Level < LogEventLevel.Warning)
        {
            return;
        }

        // Used when the event has no string SourceContext.
        string source = "agent";
        if (logEvent.Properties.TryGetValue("SourceContext", out LogEventPropertyValue? sourceContext)
            && sourceContext is ScalarValue { Value: string context })
        {
            // Ordinal prefix match also skips sub-namespaces such as VelleTor.Cloud.Sender, so
            // the cloud's own sending problems cannot feed back into what it sends.
            if (context.StartsWith(CloudSourcePrefix, StringComparison.Ordinal))
            {
                return;
            }

            source = SourceName(context);
        }

        string message = logEvent.RenderMessage(CultureInfo.InvariantCulture);
        Exception? exception = logEvent.Exception;
        if (exception is not null)
        {
            message = message + " | " + exception.GetType().Name + ": " + exception.Message;
        }

        // Fatal is reported as "error" as well.
        string level = logEvent.Level >= LogEventLevel.Error ? "error" : "warning";
        _feed.Add(new CloudLogEntry(logEvent.Timestamp, level, Cut(CloudRunBuilder.Clean(message)), source));
    }

    internal static string Cut(string text) =>
        text.Length <= CloudLogFeed.MaxMessage ? text : text[..CloudLogFeed.MaxMessage];

    internal static string SourceName(string context)
    {
        // Keeps only the last segment: "A.B.Worker" gives "Worker"; a name without a dot is kept
        // whole.
        string tail = context[(context.LastIndexOf('.') + 1)..];
        string cleaned = Regex.Replace(tail, @"[^A-Za-z0-9_.-]", "_", RegexOptions.CultureInvariant);
        // Empty result falls back to "agent"; longer names are cut to 64 characters.
        return cleaned.Length is 0 ? "agent" : cleaned.Length <= 64 ? cleaned : cleaned[..64];
    }
}
