/*
 * Builds the `log` command. It reads recent job results from the SQLite results database and
 * prints them as a Spectre.Console table. Without --failed the store is asked for exactly --last
 * rows. With --failed, up to FailedScanLimit rows are fetched and the failures among them are cut
 * down to --last in memory. A missing database file and an empty result both print the same
 * empty-history line and exit Ok.
 */
using System.CommandLine;
using Spectre.Console;
using VelleTor.Cli.Interop;
using VelleTor.Core.Results;

namespace VelleTor.Cli.Commands;

/// <summary>
/// `log` lists recent job results. An absent results database is reported as an empty history, so
/// reading it on a freshly installed machine is not an error.
/// </summary>
internal static class LogCommand
{
    public const int DefaultLast = 50;

    /// <summary>
    /// Bounds the --failed scan. Failures older than the 5000 most recent results are never listed,
    /// even when fewer than --last failures were found.
    /// </summary>
    private const int FailedScanLimit = 5000;

    public static Command Create(CliSession session)
    {
        var last = new Option<int>("--last")
        {
            Description = session.T("CLI-0021"),
            DefaultValueFactory = _ => DefaultLast,
        };
        last.Validators.Add(result =>
        {
            // Only a single token that parses as an integer is checked here. A non-numeric value
            // is left to the option's own parsing. For example, "--last 0" fails with "--last 0"
            // in the message, while "--last 3" passes.
            if (result.Tokens.Count == 1 &&
                int.TryParse(result.Tokens[0].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) &&
                value < 1)
            {
                result.AddError(session.T("CLI-1004", "--last " + result.Tokens[0].Value));
            }
        });

        var module = new Option<string?>("--module")
        {
            Description = session.T("CLI-0022"),
        };

        var failed = new Option<bool>("--failed")
        {
            Description = session.T("CLI-0023"),
        };

        var command = new Command("log", session.T("CLI-0020"));
        command.Add(last);
        command.Add(module);
        command.Add(failed);
        command.SetAction((parse, ct) => session.ExecuteAsync(
            "log",
            token => RunAsync(
                session,
                parse.GetValue(last),
                parse.GetValue(module),
                parse.GetValue(failed),
                token),
            ct));

        return command;
    }

    private static async Task<int> RunAsync(
        CliSession session,
        int last,
        string? module,
        bool failedOnly,
        CancellationToken ct)
    {
        // Checked before the store is created, so a freshly installed machine gets an empty
        // listing instead of an error.
        if (!File.Exists(session.Paths.ResultsDatabase))
        {
            session.Line(session.T("CLI-2026"));
            return AgentExitCodes.Ok;
        }

        var store = new SqliteResultStore(session.Paths.ResultsDatabase);
        // A blank or whitespace-only --module means no module filter. Any other value is passed
        // trimmed, so " sql " becomes "sql".
        IReadOnlyList<JobResult> rows = await store
            .GetRecentResultsAsync(
                failedOnly ? FailedScanLimit : last,
                string.IsNullOrWhiteSpace(module) ? null : module.Trim(),
                ct)
            .ConfigureAwait(false);

        if (failedOnly)
        {
            // Take runs after Where, so --last counts matching failures, not scanned rows.
            rows = rows.Where(r => CliSession.IsFailure(r.Status)).Take(last).ToList();
        }

        if (rows.Count == 0)
        {
            session.Line(session.T("CLI-2026"));
            return AgentExitCodes.Ok;
        }

        session.Console.Write(ResultTable(session, rows));
        return AgentExitCodes.Ok;
    }

    /// <summary>
    /// Every plain-text cell and heading is escaped because Spectre.Console reads it as markup. The
    /// status cell comes from StatusMarkup and is passed unescaped. A null Subject becomes an empty
    /// cell.
    /// </summary>
    internal static Table ResultTable(CliSession session, IEnumerable<JobResult> results)
    {
        var table = new Table().Border(TableBorder.Rounded);
        table.AddColumn(CliSession.Escape(session.T("CLI-2020")));
        table.AddColumn(CliSession.Escape(session.T("CLI-2021")));
        table.AddColumn(CliSession.Escape(session.T("CLI-2022")));
        table.AddColumn(CliSession.Escape(session.T("CLI-2023")));
        // The size column is right-aligned so that sizes line up by their digits.
        table.AddColumn(new TableColumn(CliSession.Escape(session.T("CLI-2024"))).RightAligned());
        table.AddColumn(CliSession.Escape(session.T("CLI-2025")));

        foreach (JobResult result in results)
        {
            table.AddRow(
                CliSession.Escape(session.FormatTime(result.FinishedUtc)),
                CliSession.Escape(result.Module + "/" + result.Job),
                CliSession.Escape(result.Subject ?? string.Empty),
                session.StatusMarkup(result.Status),
                CliSession.Escape(session.FormatSize(result.SizeBytes)),
                CliSession.Escape(result.Description));
        }

        return table;
    }
}
