/*
 * Prints a read-only status report, section by section: the service state, the configuration
 * state, the next scheduled runs, the latest results and the outbox count. The configuration is
 * loaded once into one environment. The runs table and the outbox count both read from that
 * environment, and it is disposed when the report ends. Configuration problems are listed as part
 * of the report, and the command returns Ok whenever it completes.
 */
using System.CommandLine;
using Spectre.Console;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Core.Hosting;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;

namespace VelleTor.Cli.Commands;

/// <summary>
/// `status` gives the overview: the service, the configuration, the next scheduled runs, the last
/// results and the mails still waiting in the outbox. It only reports, so it exits Ok.
/// </summary>
internal static class StatusCommand
{
    /// <summary>How many of the most recent results the overview lists.</summary>
    private const int LastResults = 5;

    public static Command Create(CliSession session)
    {
        var command = new Command("status", session.T("CLI-0030"));
        command.SetAction((_, ct) => session.ExecuteAsync("status", token => RunAsync(session, token), ct));
        return command;
    }

    private static async Task<int> RunAsync(CliSession session, CancellationToken ct)
    {
        ServiceState state = session.Dependencies.Service.GetState();
        // Any service state not matched here falls to CLI-2042, so a new enum value still prints a
        // line.
        session.Line(session.T("CLI-2030", session.T(state switch
        {
            ServiceState.Running => "CLI-2031",
            ServiceState.Stopped => "CLI-2032",
            ServiceState.NotInstalled => "CLI-2033",
            ServiceState.Pending => "CLI-2034",
            _ => "CLI-2042",
        })));

        // A missing or broken configuration is part of the overview, not a failure of the command;
        // without a valid one there are no runs to show and no outbox to count.
        AgentEnvironment? environment = null;
        try
        {
            IReadOnlyList<LocalizedMessage> problems;
            // With no config file the problems list is empty and the environment stays null, so
            // the runs table and the outbox line are skipped while the results section still
            // prints.
            if (!new ConfigStore(session.Paths.ConfigFile).Exists)
            {
                problems = [];
                session.Line(session.T("CLI-2035", session.T("CLI-2037")));
            }
            else
            {
                try
                {
                    environment = session.LoadEnvironment();
                    problems = environment.Validate();
                }
                catch (SdlException ex)
                {
                    // A load failure becomes the only listed problem, and the environment stays
                    // null.
                    problems = [ex.UserMessage];
                }

                session.Line(session.T("CLI-2035", session.T(problems.Count == 0 ? "CLI-2036" : "CLI-1013")));
                foreach (LocalizedMessage problem in problems)
                {
                    session.Error(" - " + session.Format(problem));
                }
            }

            // The runs table needs a loaded configuration that also passed validation.
            if (environment is not null && problems.Count == 0)
            {
                Heading(session, "CLI-2038");
                var table = new Table().Border(TableBorder.Rounded);
                table.AddColumn(CliSession.Escape(session.T("CLI-2021")));
                table.AddColumn(CliSession.Escape(session.T("CLI-2027")));
                // A null next run maps to DateTimeOffset.MaxValue, so such jobs sort last. Runs at
                // 08:00, none and 06:00 list as 06:00, 08:00, then CLI-2041.
                foreach (var (job, next) in environment.CreateScheduler()
                             .NextRuns(session.Dependencies.Clock.GetUtcNow())
                             .OrderBy(run => run.Value ?? DateTimeOffset.MaxValue))
                {
                    table.AddRow(
                        CliSession.Escape(job),
                        CliSession.Escape(next is { } at ? session.FormatTime(at) : session.T("CLI-2041")));
                }

                session.Console.Write(table);
            }

            Heading(session, "CLI-2039");
            // A missing database file reads as an empty list, which prints CLI-2026 instead of
            // opening a store.
            IReadOnlyList<JobResult> results = File.Exists(session.Paths.ResultsDatabase)
                ? await new SqliteResultStore(session.Paths.ResultsDatabase)
                    .GetRecentResultsAsync(LastResults, null, ct).ConfigureAwait(false)
                : [];
            if (results.Count == 0)
            {
                session.Line(session.T("CLI-2026"));
            }
            else
            {
                session.Console.Write(LogCommand.ResultTable(session, results));
            }

            // This runs whenever the environment loaded, even when validation reported problems.
            if (environment?.Outbox is { } outbox)
            {
                int pending = await outbox.PendingCountAsync(ct).ConfigureAwait(false);
                session.Line(session.T("CLI-2040", pending.ToString(session.Culture)));
            }
        }
        finally
        {
            // The finally block disposes the environment also when a query throws or is cancelled.
            environment?.Dispose();
        }

        return ExitCodes.Ok;
    }

    private static void Heading(CliSession session, string code)
    {
        session.Console.WriteLine();
        // The translated heading is escaped so that any markup characters in it print literally
        // inside the bold tags.
        session.Console.MarkupLine("[bold]" + CliSession.Escape(session.T(code)) + "[/]");
    }
}
