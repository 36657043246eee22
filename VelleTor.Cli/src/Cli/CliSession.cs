using System.Globalization;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Core.Hosting;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Modules;
using VelleTor.Core.Results;
using VelleTor.Core.Security;

namespace VelleTor.Cli;

/// <summary>
/// Everything a command needs: where things live, how to talk to the console, the clock, and the message catalogue.
/// </summary>
internal sealed partial class CliSession
{
    private readonly ILogger _logger;

    public CliSession(
        CliDependencies dependencies,
        AgentPaths paths,
        CultureInfo culture,
        MessageCatalog catalog,
        ILoggerFactory loggerFactory)
    {
        this.Dependencies = dependencies;
        this.Paths = paths;
        this.Culture = culture;
        this.Catalog = catalog;
        this.LoggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger("VelleTor.Cli");
    }

    public CliDependencies Dependencies { get; }

    public IAnsiConsole Console => this.Dependencies.Console;

    public AgentPaths Paths { get; }

    public CultureInfo Culture { get; }

    public MessageCatalog Catalog { get; }

    public ILoggerFactory LoggerFactory { get; }

    public ILogger Logger => _logger;

    /// <summary>Looks up a message in the catalogue and fills in its positional values.</summary>
    public string T(string code, params string[] args)
        => this.Catalog.Format(new LocalizedMessage(code, args), this.Culture);

    /// <summary>Renders a message that already carries its positional values.</summary>
    public string Format(LocalizedMessage message)
        => this.Catalog.Format(message, this.Culture);

    /// <summary>Writes a plain line, taking care not to treat inventory text as console markup.</summary>
    public void Line(string text)
        => this.Console.MarkupLine(Escape(text));

    /// <summary>
    /// Coloured lines escape the text first, so bracketed text in a message cannot open or close
    /// Spectre markup tags around the colour.
    /// </summary>
    public void Success(string text)
        => this.Console.MarkupLine("[green]" + Escape(text) + "[/]");

    public void Warn(string text)
        => this.Console.MarkupLine("[yellow]" + Escape(text) + "[/]");

    public void Error(string text)
        => this.Console.MarkupLine("[red]" + Escape(text) + "[/]");

    /// <summary>
    /// Redaction runs before escaping, so the redactor sees the raw text, and whatever it puts in
    /// is escaped along with the rest before it reaches the markup parser.
    /// </summary>
    public static string Escape(string text) => Markup.Escape(SecretRedactor.Redact(text));

    /// <summary>Loads the signed license against the configured clock.</summary>
    public LicenseService CreateLicense() => this.Dependencies.CreateLicense(this.Paths, this.Dependencies.Clock);

    /// <summary>Builds the agent environment a command works against.</summary>
    public AgentEnvironment LoadEnvironment()
        => AgentEnvironment.Load(this.Paths, this.Dependencies.Modules, this.LoggerFactory, this.Dependencies.Clock,
            this.Dependencies.CloudHttp);

    /// <summary>Renders a UTC instant in the machine's own time zone, the way a DBA expects to read it.</summary>
    public string FormatTime(DateTimeOffset utc)
        => TimeZoneInfo.ConvertTime(utc, this.Dependencies.TimeZone).ToString("g", this.Culture);

    /// <summary>
    /// Null gives an empty string, so a blank table cell needs no special case. Values step by 1024
    /// and stop at TB, for example 1536 gives "1.5 KB" and 1023 gives "1023 B".
    /// </summary>
    public string FormatSize(long? bytes)
    {
        if (bytes is null)
        {
            return string.Empty;
        }

        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes.Value;
        var unit = 0;
        while (value >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }

        // Below 1024 the exact byte count is shown with no decimal, because one decimal place on a
        // whole number of bytes adds nothing.
        return unit == 0
            ? string.Create(this.Culture, $"{bytes.Value} B")
            : string.Create(this.Culture, $"{value:0.0} {units[unit]}");
    }

    public string StatusMarkup(JobStatus status)
    {
        // Every status that has no entry here, Interrupted included, falls back to the red CORE-2105
        // text.
        var (code, colour) = status switch
        {
            JobStatus.Success => ("CORE-2101", "green"),
            JobStatus.Warning => ("CORE-2102", "yellow"),
            JobStatus.Failed => ("CORE-2103", "red"),
            JobStatus.Cancelled => ("CORE-2104", "red"),
            _ => ("CORE-2105", "red")
        };

        // The catalogue text is escaped because only the colour tag is meant to be markup.
        return $"[{colour}]{Escape(this.T(code))}[/]";
    }

    /// <summary>
    /// Interrupted counts as a failure here even though StatusMarkup gives it no entry of its own.
    /// </summary>
    public static bool IsFailure(JobStatus status) => status is JobStatus.Failed or JobStatus.Cancelled or JobStatus.Interrupted;

    /// <summary>
    /// Wraps a command body with one consistent failure envelope: a structured start and finish line, a short console
    /// line, and the exit code. Errors raised back to the user carry a catalogue message, so the technical detail stays
    /// in the log only.
    /// </summary>
    public async Task<int> ExecuteAsync(string command, Func<CancellationToken, Task<int>> body, CancellationToken ct)
    {
        LogStarted(_logger, command);
        int exitCode;
        try
        {
            exitCode = await body(ct).ConfigureAwait(false);
        }
        catch (SdlException ex)
        {
            // Only the catalogue code and the redacted message are logged, with no stack trace,
            // since an SdlException is an expected outcome.
            LogFailed(_logger, command, ex.UserMessage.Code, SecretRedactor.Redact(ex.Message));
            this.Error(this.Format(ex.UserMessage));
            exitCode = ExitCodes.Error;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This handler applies only when this command's own token was cancelled. A
            // cancellation from anywhere else falls through to the defect handler below. Nothing
            // is logged here apart from the finish line.
            this.Error(this.T("CLI-1018"));
            exitCode = ExitCodes.Error;
        }
        catch (UnauthorizedAccessException ex)
        {
            LogFailed(_logger, command, "access-denied", SecretRedactor.Redact(ex.Message));
            // Access denied is reported against the agent root, because the path in the exception
            // message stays in the log.
            this.Error(this.T("CLI-1020", this.Paths.Root));
            exitCode = ExitCodes.Error;
        }
        catch (Exception ex)
        {
            // A defect, not an expected outcome: the catalogue carries no entry and the raw type name is the only
            // thing left worth showing. Everything else is in the rolling log for support.
            var detail = SecretRedactor.Redact(ex.GetType().Name + ": " + ex.Message);
            LogCrashed(_logger, ex, command);
            this.Error(this.T("CLI-1010", detail, this.Paths.LogDirectory));
            exitCode = ExitCodes.Error;
        }

        // Every handler sets the exit code and none rethrows, so the finish line is always
        // written, whatever the outcome.
        LogFinished(_logger, command, exitCode);
        return exitCode;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "CLI command '{Command}' started")]
    private static partial void LogStarted(ILogger logger, string command);

    [LoggerMessage(Level = LogLevel.Information, Message = "CLI command '{Command}' finished with exit code {ExitCode}")]
    private static partial void LogFinished(ILogger logger, string command, int exitCode);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "CLI command '{Command}' failed ({Code}): {Error}")]
    private static partial void LogFailed(ILogger logger, string command, string code, string error);

    [LoggerMessage(Level = LogLevel.Error, Message = "CLI command '{Command}' crashed")]
    private static partial void LogCrashed(ILogger logger, Exception exception, string command);
}
