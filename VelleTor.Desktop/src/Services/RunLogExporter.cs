using System.Globalization;
using System.Text;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;

namespace VelleTor.Desktop.Services;

/// <summary>The words and the time format of a log export, in the interface language.</summary>
/// <param name="ExportDate">The heading before the moment of the export.</param>
/// <param name="Milliseconds">The unit after a run's length.</param>
/// <param name="DateTimeFormat">The .NET format of every time in the file.</param>
public sealed record RunLogExportLabels(string ExportDate, string Milliseconds, string DateTimeFormat);

/// <summary>
/// Writes the run logs of a time range as one text file: a heading per run, then its lines as the
/// log page renders them, with local times.
/// </summary>
public sealed class RunLogExporter(
    SqliteResultStore store,
    MessageCatalog catalog,
    RunLogExportLabels labels,
    CultureInfo culture,
    TimeZoneInfo zone,
    TimeProvider clock)
{
    /// <summary>Writes <see cref="BuildAsync"/> to <paramref name="path"/> as UTF-8.</summary>
    public async Task ExportToFileAsync(string path, DateTimeOffset fromUtc, DateTimeOffset toUtc,
        Func<JobExecution, string> title, Func<JobExecution, IReadOnlyList<RunLogLine>, bool> include,
        CancellationToken cancellationToken = default)
    {
        var text = await BuildAsync(fromUtc, toUtc, title, include, cancellationToken);
        await File.WriteAllTextAsync(path, text, new UTF8Encoding(false), cancellationToken);
    }

    /// <summary>The export text of the runs started in [<paramref name="fromUtc"/>, <paramref name="toUtc"/>), oldest first.</summary>
    public async Task<string> BuildAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc,
        Func<JobExecution, string> title, Func<JobExecution, IReadOnlyList<RunLogLine>, bool> include,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(include);
        var text = new StringBuilder();
        text.Append(labels.ExportDate).Append(": ").AppendLine(Time(clock.GetUtcNow()));
        var executions = await store.GetExecutionsAsync(fromUtc, toUtc, cancellationToken);
        foreach (var execution in executions.Reverse())
        {
            var lines = await store.GetLogLinesAsync(execution.ExecutionId, cancellationToken);
            if (!include(execution, lines))
                continue;
            text.AppendLine();
            text.Append(title(execution)).Append("  ").Append(Time(execution.StartedUtc));
            if (execution.FinishedUtc is { } finished)
                text.Append(" - ").Append(Time(finished));
            if (execution.Duration is { } duration)
                text.Append(" (").Append(((long)duration.TotalMilliseconds).ToString("N0", culture)).Append(' ').Append(labels.Milliseconds).Append(')');
            if (execution.Status is { } status)
                text.Append("  ").Append(status);
            text.AppendLine();
            foreach (var line in lines.OrderBy(l => l.Seq))
            {
                text.Append(Time(line.TimestampUtc)).Append("  ").Append(line.Level).Append("  ")
                    .AppendLine(RunLogRenderer.TextWithSubject(line, catalog, culture));
            }
        }

        return text.ToString();
    }

    private string Time(DateTimeOffset value)
        => TimeZoneInfo.ConvertTime(value, zone).ToString(labels.DateTimeFormat, culture);
}
