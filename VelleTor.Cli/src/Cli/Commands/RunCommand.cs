using System.CommandLine;
using Spectre.Console;
using VelleTor.Core.Hosting;
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;
using VelleTor.Core.Scheduling;

namespace VelleTor.Cli.Commands;

/// <summary>
/// <c>run &lt;module&gt; &lt;job&gt;</c>: runs one job now. The request goes through the trigger
/// inbox to the running service, which answers with the job's results; with <c>--local</c> the job
/// runs in this process instead, which is only allowed while the service is not running.
/// <c>backup now</c> is the same for a backup job, optionally for one database.
/// </summary>
internal static class RunCommand
{
    public static Command Create(CliSession session)
    {
        var module = new Argument<string>("module") { Description = session.T("CLI-0041") };
        var job = new Argument<string>("job") { Description = session.T("CLI-0042") };
        var parameters = new Option<string[]>("--param") { Description = session.T("CLI-0043") };
        var local = new Option<bool>("--local") { Description = session.T("CLI-0044") };

        var command = new Command("run", session.T("CLI-0040"));
        command.Add(module);
        command.Add(job);
        command.Add(parameters);
        command.Add(local);
        command.SetAction((parse, ct) => session.ExecuteAsync("run", token =>
        {
            // "key=value" with a non-empty key; anything else is a usage error before any request
            // is made.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in parse.GetValue(parameters) ?? [])
            {
                var separator = pair.IndexOf('=', StringComparison.Ordinal);
                if (separator <= 0)
                {
                    session.Error(session.T("CLI-1004", pair));
                    return Task.FromResult(ExitCodes.Usage);
                }

                values[pair[..separator].Trim()] = pair[(separator + 1)..];
            }

            return RunAsync(session, parse.GetValue(module)!.Trim(), parse.GetValue(job)!.Trim(), values,
                parse.GetValue(local), token);
        }, ct));
        return command;
    }

    /// <summary><c>backup now [--db X] [--job ID]</c>: the run command for the backup module.</summary>
    public static Command CreateBackupAlias(CliSession session)
    {
        var database = new Option<string>("--db") { Description = session.T("CLI-0052") };
        var job = new Option<string>("--job") { Description = session.T("CLI-0053") };

        var now = new Command("now", session.T("CLI-0051"));
        now.Add(database);
        now.Add(job);
        now.SetAction((parse, ct) => session.ExecuteAsync("backup now", token =>
        {
            var id = parse.GetValue(job);
            if (string.IsNullOrWhiteSpace(id))
            {
                session.Error(session.T("CLI-1021"));
                return Task.FromResult(ExitCodes.Usage);
            }

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            var db = parse.GetValue(database);
            if (!string.IsNullOrWhiteSpace(db))
            {
                // The backup job's own parameter name (BackupJob.DatabaseParameter, internal to the module).
                values["database"] = db.Trim();
            }

            return RunAsync(session, "backup", id.Trim(), values, local: false, token);
        }, ct));

        var backup = new Command("backup", session.T("CLI-0050"));
        backup.Add(now);
        return backup;
    }

    private static async Task<int> RunAsync(
        CliSession session,
        string module,
        string job,
        Dictionary<string, string> parameters,
        bool local,
        CancellationToken ct)
    {
        if (local)
        {
            return await RunLocalAsync(session, module, job, parameters, ct).ConfigureAwait(false);
        }

        var inbox = new TriggerInbox(session.Paths.TriggerDirectory);
        var dependencies = session.Dependencies;
        Guid id = inbox.Enqueue(module, job, parameters, dependencies.Clock.GetUtcNow(), TriggerInbox.CurrentUser());

        // Only the pickup has a time limit; once the service has the request, the run takes as
        // long as the job does.
        var pickedUp = await session.Console.Status().StartAsync(CliSession.Escape(session.T("CLI-2050")), async _ =>
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (inbox.IsPending(id))
            {
                if (waited.Elapsed >= dependencies.PickupTimeout)
                {
                    // Withdrawn, so a service started later does not run a job the user was told
                    // did not start.
                    inbox.Withdraw(id);
                    return false;
                }

                await Task.Delay(dependencies.PollInterval, ct).ConfigureAwait(false);
            }

            return true;
        }).ConfigureAwait(false);

        if (!pickedUp)
        {
            var seconds = ((int)dependencies.PickupTimeout.TotalSeconds)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            session.Error(session.T("CLI-1005", seconds));
            return ExitCodes.ServiceNotRunning;
        }

        TriggerResponse? response = null;
        try
        {
            await session.Console.Status().StartAsync(CliSession.Escape(session.T("CLI-2051", module, job)), async _ =>
            {
                while ((response = inbox.TryTakeResponse(id)) is null)
                {
                    await Task.Delay(dependencies.PollInterval, ct).ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the waiting stops; the service goes on with the job (`cancel` stops it).
            session.Warn(session.T("CLI-1014"));
            return ExitCodes.Error;
        }

        if (!response!.Accepted)
        {
            session.Error(response.ErrorCode == "CORE-1010"
                ? session.T("CLI-1006", module, job)
                : session.Format(new LocalizedMessage(response.ErrorCode ?? "CORE-1010")));
            return ExitCodes.Error;
        }

        return Finish(session, response.Results);
    }

    /// <summary>Runs the job in this process against the root's configuration, the way the service would.</summary>
    private static async Task<int> RunLocalAsync(
        CliSession session,
        string module,
        string job,
        Dictionary<string, string> parameters,
        CancellationToken ct)
    {
        // Two runs of one job would write the same files.
        if (session.Dependencies.Service.GetState() == ServiceState.Running)
        {
            session.Error(session.T("CLI-1007"));
            return ExitCodes.ServiceRunning;
        }

        using AgentEnvironment environment = session.LoadEnvironment();
        IReadOnlyList<LocalizedMessage> problems = environment.Validate();
        if (problems.Count > 0)
        {
            session.Error(session.T("CLI-1013"));
            foreach (LocalizedMessage problem in problems)
            {
                session.Error(" - " + session.Format(problem));
            }

            return ExitCodes.Error;
        }

        ScheduledJob? scheduled = environment.BuildSchedule()
            .FirstOrDefault(candidate => string.Equals(candidate.Key, module + "/" + job, StringComparison.Ordinal));
        if (scheduled is null)
        {
            session.Error(session.T("CLI-1006", module, job));
            return ExitCodes.Error;
        }

        var context = new JobContext(environment.Runtime, module, scheduled.Definition.Name,
            session.Dependencies.Clock.GetUtcNow(), parameters, RunTrigger.Manual, null, TriggerInbox.CurrentUser());
        await session.Console.Status().StartAsync(CliSession.Escape(session.T("CLI-2051", module, job)), async _ =>
        {
            await context.BeginExecutionAsync().ConfigureAwait(false);
            try
            {
                await scheduled.Definition.Job.ExecuteAsync(context, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Recorded as a failed result, as the scheduler does with a job that throws.
                await context.RunWorkAsync(null, (_, _) => Task.FromException<JobOutcome>(ex), CancellationToken.None)
                    .ConfigureAwait(false);
            }

            await context.CompleteExecutionAsync(false).ConfigureAwait(false);
        }).ConfigureAwait(false);

        return Finish(session, context.Results
            .Select(r => new TriggerResponseItem(r.Subject ?? string.Empty, r.Status, r.Description, r.SizeBytes, r.RunId))
            .ToList());
    }

    private static int Finish(CliSession session, IReadOnlyList<TriggerResponseItem> results)
    {
        WriteResults(session, results);
        session.Line(session.T(results.Count == 0 ? "CLI-2053" : "CLI-2052"));
        return results.Any(result => CliSession.IsFailure(result.Status)) ? ExitCodes.Error : ExitCodes.Ok;
    }

    /// <summary>The results of one run (or of the runs a cancel stopped) as a table; nothing when empty.</summary>
    internal static void WriteResults(CliSession session, IReadOnlyList<TriggerResponseItem> results)
    {
        if (results.Count == 0)
        {
            return;
        }

        var table = new Table().Border(TableBorder.Rounded);
        table.AddColumn(CliSession.Escape(session.T("CLI-2022")));
        table.AddColumn(CliSession.Escape(session.T("CLI-2023")));
        table.AddColumn(new TableColumn(CliSession.Escape(session.T("CLI-2024"))).RightAligned());
        table.AddColumn(CliSession.Escape(session.T("CLI-2025")));
        foreach (TriggerResponseItem result in results)
        {
            table.AddRow(
                CliSession.Escape(result.Subject ?? string.Empty),
                session.StatusMarkup(result.Status),
                CliSession.Escape(session.FormatSize(result.SizeBytes)),
                CliSession.Escape(result.Description ?? string.Empty));
        }

        session.Console.Write(table);
    }
}
