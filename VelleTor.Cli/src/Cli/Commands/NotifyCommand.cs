/*
 * Builds `notify test`, which loads the agent environment and sends one test mail. It first exits
 * Error when notifications are disabled or no outbox exists. Next it exits Error when the settings
 * fail validation, printing each problem on its own line. Otherwise it lists the recipients and
 * sends the composer's test message through the session dependencies.
 */
using System.CommandLine;
using VelleTor.Cli.Interop;
using VelleTor.Core.Hosting;
using VelleTor.Core.Localization;
using VelleTor.Core.Notifications;

namespace VelleTor.Cli.Commands;

/// <summary>
/// `notify test` — the mail-delivery check. It validates the notification settings and sends one
/// test message to the configured recipients. Disabled or invalid settings exit non-zero so the
/// check is usable in scripts.
/// </summary>
internal static class NotifyCommand
{
    public static Command Create(CliSession session)
    {
        var test = new Command("test", session.T("CLI-0061"));
        test.SetAction((_, ct) => session.ExecuteAsync("notify test", token => RunTestAsync(session, token), ct));

        var notify = new Command("notify", session.T("CLI-0060"));
        notify.Add(test);
        return notify;
    }

    private static async Task<int> RunTestAsync(CliSession session, CancellationToken ct)
    {
        using AgentEnvironment environment = session.LoadEnvironment();

        NotificationOptions options = environment.Config.Notifications;
        // This check comes before validation, so disabled settings are reported as disabled rather
        // than as a list of problems.
        if (!options.Enabled || environment.Outbox is null)
        {
            session.Error(session.T("CLI-1008"));
            return AgentExitCodes.Error;
        }

        IReadOnlyList<LocalizedMessage> problems = options.Validate();
        if (problems.Count > 0)
        {
            session.Error(session.T("CLI-1013"));
            foreach (LocalizedMessage problem in problems)
            {
                session.Error(" - " + session.Format(problem));
            }

            return AgentExitCodes.Error;
        }

        session.Line(session.T("CLI-2060", string.Join(", ", options.Recipients)));
        // The success line follows the send, so it only appears when SendTestMail completes
        // without throwing.
        await session.Dependencies.SendTestMail(environment, environment.Composer.Test(), ct)
            .ConfigureAwait(false);
        session.Success(session.T("CLI-2061"));
        return AgentExitCodes.Ok;
    }
}
