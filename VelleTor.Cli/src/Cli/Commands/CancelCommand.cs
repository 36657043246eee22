/*
 * Queues a cancel request in the trigger inbox for one job, or for every running job when no name
 * is given, then polls the inbox under a console spinner. Waiting for pickup is bounded by the
 * pickup timeout, but waiting for the response after that is bounded only by cancellation.
 */
using System.CommandLine;
using Spectre.Console;
using VelleTor.Core.Scheduling;

namespace VelleTor.Cli.Commands;

/// <summary>
/// <c>sdl cancel [job]</c>: stops one running job, or every running job without the name.
/// </summary>
internal static class CancelCommand
{
    public static Command Create(CliSession session)
    {
        // Zero-or-one arity makes the name optional, so a missing name reaches RunAsync as null.
        var job = new Argument<string>("job")
        {
            Description = session.T("CLI-0094"),
            Arity = ArgumentArity.ZeroOrOne
        };

        var command = new Command("cancel", session.T("CLI-0093"));
        command.Add(job);
        command.SetAction((parse, ct)
            => session.ExecuteAsync("cancel", token => RunAsync(session, parse.GetValue(job), token), ct));
        return command;
    }

    private static async Task<int> RunAsync(CliSession session, string? name, CancellationToken ct)
    {
        // "instance/job" addresses a job in another instance on the same machine.
        string? instance = null;
        var jobName = name?.Trim();
        if (jobName is not null)
        {
            // Only a slash after the first character splits the name: "sql1/backup" gives instance
            // "sql1" and job "backup", while "/backup" stays whole as a job name with no instance.
            var separator = jobName.IndexOf('/', StringComparison.Ordinal);
            if (separator > 0)
            {
                instance = jobName[..separator];
                jobName = jobName[(separator + 1)..];
            }
        }

        var inbox = new TriggerInbox(session.Paths.TriggerDirectory);
        var dependencies = session.Dependencies;
        Guid id = inbox.EnqueueCancel(instance, jobName, dependencies.Clock.GetUtcNow(), TriggerInbox.CurrentUser());

        TriggerResponse? response = null;
        var pickedUp = true;
        await session.Console.Status().StartAsync(CliSession.Escape(session.T("CLI-2114")), async _ =>
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (inbox.IsPending(id))
            {
                // A timeout withdraws the request and leaves response null, and pickedUp then
                // steers the code away from the response check below.
                if (waited.Elapsed >= dependencies.PickupTimeout)
                {
                    inbox.Withdraw(id);
                    pickedUp = false;
                    return;
                }

                await Task.Delay(dependencies.PollInterval, ct).ConfigureAwait(false);
            }

            // This loop has no timeout. Once the request is picked up, polling goes on until a
            // response arrives or ct cancels the delay, which ExecuteAsync reports as a cancelled
            // command.
            while ((response = inbox.TryTakeResponse(id)) is null)
            {
                await Task.Delay(dependencies.PollInterval, ct).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);

        if (!pickedUp)
        {
            // The timeout is cut to whole seconds and written with invariant digits, so a
            // 29.9-second timeout shows as 29.
            var seconds = ((int)dependencies.PickupTimeout.TotalSeconds)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            session.Error(session.T("CLI-1042", seconds));
            return ExitCodes.ServiceNotRunning;
        }

        if (!response!.Accepted)
        {
            session.Warn(session.Format(new Core.Localization.LocalizedMessage(response.ErrorCode ?? "CORE-1013")));
            return ExitCodes.Ok;
        }

        RunCommand.WriteResults(session, response.Results);
        session.Success(session.T("CLI-2115"));
        return ExitCodes.Ok;
    }
}
