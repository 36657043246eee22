/*
 * Builds the shared Serilog logger. Every event at Information or above goes to a size-capped
 * daily rolling file through a RedactingFormatter wrapped around the template formatter. When a
 * cloud feed is supplied, Warning-and-above events are also sent to a CloudLogSink, which does not
 * use that formatter.
 */
using System.Globalization;
using VelleTor.Core.Cloud;
using VelleTor.Core.Security;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace VelleTor.Core.Logging;

/// <summary>Builds the logger the service and the tools both use, plus its redacting formatter.</summary>
public static class AgentLogging
{
    private const string Template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    public static Serilog.Core.Logger Create(string logDirectory, string filePrefix, CloudLogFeed? cloudFeed = null)
    {
        var formatter = new RedactingFormatter(new MessageTemplateTextFormatter(Template, CultureInfo.InvariantCulture));

        // Namespaces starting with "Microsoft" are raised to Warning so framework chatter stays
        // out, while everything else keeps the Information floor.
        var configuration = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext();

        if (cloudFeed is not null)
        {
            configuration.WriteTo.Sink(new CloudLogSink(cloudFeed), LogEventLevel.Warning);
        }

        // Serilog inserts the date between "-" and ".log" and keeps 60 files. A file reaching 20
        // MiB (20,971,520 bytes) rolls to a numbered sibling, and shared lets several processes
        // append to the same file.
        return configuration
            .WriteTo.File(formatter,
                Path.Combine(logDirectory, filePrefix + "-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 60,
                fileSizeLimitBytes: 20 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                shared: true)
            .CreateLogger();
    }
}
