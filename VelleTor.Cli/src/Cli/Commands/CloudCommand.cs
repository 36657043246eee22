/*
 * Builds the cloud command group with pair, status, unpair and send-data subcommands, each run
 * inside the session's ExecuteAsync so that thrown errors become catalogue messages and exit
 * codes. Each handler loads its own agent environment, disposes of it when done and calls the
 * cloud service on it, and every console line it writes comes from catalogue codes.
 */
using System.CommandLine;
using Spectre.Console;
using VelleTor.Core.Cloud;

namespace VelleTor.Cli.Commands;

/// <summary>
/// <c>sdl cloud</c>: pair and unpair the agent, show its standing, and switch result data sharing.
/// </summary>
internal static class CloudCommand
{
    public static Command Create(CliSession session)
    {
        var code = new Argument<string>("code") { Description = session.T("CLI-0082") };
        var pair = new Command("pair", session.T("CLI-0081"));
        pair.Add(code);
        pair.SetAction((parse, ct) =>
        {
            var value = parse.GetValue(code);
            return session.ExecuteAsync("cloud pair", token => PairAsync(session, value!, token), ct);
        });

        var status = new Command("status", session.T("CLI-0083"));
        // Status and unpair do their work synchronously, so their results are wrapped in completed
        // tasks and the cancellation token is not used.
        status.SetAction((parse, ct) => session.ExecuteAsync("cloud status",
            _ => Task.FromResult(Status(session)), ct));

        var unpair = new Command("unpair", session.T("CLI-0084"));
        unpair.SetAction((parse, ct) => session.ExecuteAsync("cloud unpair",
            _ => Task.FromResult(Unpair(session)), ct));

        var state = new Argument<string>("state") { Description = session.T("CLI-0086") };
        var sendData = new Command("send-data", session.T("CLI-0085"));
        sendData.Add(state);
        sendData.SetAction((parse, ct) =>
        {
            var value = parse.GetValue(state)!;
            return session.ExecuteAsync("cloud send-data", token => SendDataAsync(session, value, token), ct);
        });

        var cloud = new Command("cloud", session.T("CLI-0080"));
        cloud.Add(pair);
        cloud.Add(status);
        cloud.Add(unpair);
        cloud.Add(sendData);
        return cloud;
    }

    private static async Task<int> PairAsync(CliSession session, string code, CancellationToken ct)
    {
        using var environment = session.LoadEnvironment();
        CloudPairing paired = await environment.Cloud.PairAsync(code, ct).ConfigureAwait(false);
        // The server name falls back to the server ID. A missing plan code shows the CLI-2109
        // text, the same text used for a missing last-success time.
        session.Success(session.T("CLI-2090", paired.ServerName ?? paired.ServerId, paired.PlanCode ?? session.T("CLI-2109")));
        return ExitCodes.Ok;
    }

    private static int Status(CliSession session)
    {
        using var environment = session.LoadEnvironment();
        CloudStatus status = environment.Cloud.GetStatus();

        // An unconfigured cloud returns early with OK. A rejected address is warned about by its
        // value, otherwise a plain not-configured line is shown, and none of the later details
        // print.
        if (!status.Configured)
        {
            if (status.AddressRejected)
            {
                session.Warn(session.Format(new Core.Localization.LocalizedMessage(
                    "CLD-1002", status.Address)));
            }
            else
            {
                session.Line(session.T("CLI-2093"));
            }

            return ExitCodes.Ok;
        }

        session.Line(session.T("CLI-2092", status.Address));
        if (status.Paired)
        {
            // The name falls back to the ID and then to empty text, so the line still prints when
            // neither is known.
            session.Success(session.T("CLI-2094", status.ServerName ?? status.ServerId ?? string.Empty));
            if (!string.IsNullOrEmpty(status.OrgName))
            {
                session.Line(session.T("CLI-2145", status.OrgName));
            }
        }
        else
        {
            session.Line(session.T("CLI-2095"));
        }

        // The send-data flag picks one of two catalogue words, which is inserted into the CLI-2098
        // line.
        session.Line(session.T("CLI-2098", session.T(status.SendData ? "CLI-2099" : "CLI-2100")));
        // The last success time is converted to the configured time zone. When none is recorded,
        // the CLI-2109 text is shown instead.
        session.Line(session.T("CLI-2096", status.LastSuccessUtc.HasValue
            ? session.FormatTime(status.LastSuccessUtc.Value)
            : session.T("CLI-2109")));

        // Needs-pairing takes precedence: when it is set, a recorded last error code is not shown
        // at all.
        if (status.NeedsPairing)
        {
            session.Warn(session.T("CLI-2107"));
        }
        else if (status.LastErrorCode is not null)
        {
            session.Warn(session.T("CLI-2097", session.Format(
                new Core.Localization.LocalizedMessage(status.LastErrorCode))));
        }

        if (status.PlanCode is not null)
        {
            session.Line(session.T("CLI-2102", status.PlanCode));
        }

        // Queue and rejection counts print only for a paired agent.
        if (status.Paired)
        {
            session.Line(session.T("CLI-2101",
                status.QueuedRuns.ToString(session.Culture), status.RejectedRuns.ToString(session.Culture)));
        }

        return ExitCodes.Ok;
    }

    private static int Unpair(CliSession session)
    {
        using var environment = session.LoadEnvironment();
        environment.Cloud.Unpair();
        session.Success(session.T("CLI-2091"));
        return ExitCodes.Ok;
    }

    private static async Task<int> SendDataAsync(CliSession session, string value, CancellationToken ct)
    {
        // Only "on" or "off" is accepted, in any letter case and with surrounding spaces ignored.
        // Anything else exits with the usage code before an environment is loaded, so nothing
        // changes.
        var normalised = value.Trim();
        bool enabled;
        if (string.Equals(normalised, "on", StringComparison.OrdinalIgnoreCase))
        {
            enabled = true;
        }
        else if (string.Equals(normalised, "off", StringComparison.OrdinalIgnoreCase))
        {
            enabled = false;
        }
        else
        {
            session.Error(session.T("CLI-1030"));
            return ExitCodes.Usage;
        }

        using var environment = session.LoadEnvironment();
        // Enabling succeeds whether or not the agent is paired. An unpaired agent only adds a
        // warning after the success line.
        await environment.Cloud.SetSendDataAsync(enabled, ct).ConfigureAwait(false);
        session.Success(session.T(enabled ? "CLI-2103" : "CLI-2104"));
        if (enabled && !environment.Cloud.IsPaired)
        {
            session.Warn(session.T("CLI-2108"));
        }

        return ExitCodes.Ok;
    }
}
