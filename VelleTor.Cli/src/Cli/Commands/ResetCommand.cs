using System.CommandLine;
using VelleTor.Cli.Interop;
using VelleTor.Core;
using VelleTor.Core.Cloud;
using VelleTor.Core.Hosting;
using Spectre.Console;

namespace VelleTor.Cli.Commands;

/// <summary>
/// Returns the agent to the state it had right after setup, so a new SQL Server can be pointed at
/// without a reinstall. A paired machine first releases its activation and removes its pairing.
/// Without <c>--yes</c> the command only lists what would be deleted and what would be kept.
/// </summary>
internal static class ResetCommand
{
    public static Command Create(CliSession session)
    {
        var yes = new Option<bool>("--yes")
        {
            Description = session.T("CLI-0075"),
        };
        var all = new Option<bool>("--all")
        {
            Description = session.T("CLI-0096"),
        };
        var includeKey = new Option<bool>("--include-encryption-key")
        {
            Description = session.T("CLI-0097"),
        };

        var reset = new Command("reset", session.T("CLI-0095"));
        reset.Add(yes);
        reset.Add(all);
        reset.Add(includeKey);
        reset.SetAction((parse, ct) =>
        {
            bool confirmed = parse.GetValue(yes);
            bool everything = parse.GetValue(all);
            bool withKey = parse.GetValue(includeKey);
            return session.ExecuteAsync("reset", token => RunAsync(session, confirmed, everything, withKey, token), ct);
        });

        return reset;
    }

    private static async Task<int> RunAsync(
        CliSession session,
        bool confirmed,
        bool all,
        bool includeKey,
        CancellationToken ct)
    {
        // A live service would rewrite the very files being reset under it.
        ServiceState state = session.Dependencies.Service.GetState();
        // Any installed state counts as blocking too, not only Running, so the reset cannot race a
        // service started during it.
        if (state is ServiceState.Stopped or ServiceState.Pending or ServiceState.Running)
        {
            session.Error(session.T("CLI-1043", "VelleTor"));
            return AgentExitCodes.Prerequisite;
        }

        bool paired = new CloudStateStore(session.Paths.CloudStateFile).Current.IsPaired;

        // The plan is computed once and used both for the dry-run listing and for the real
        // execution, so what is shown matches what is deleted.
        ResetPlan plan = AgentReset.Plan(session.Paths, all, includeKey, "backup.masterKey");

        if (!confirmed)
        {
            if (paired)
            {
                session.Line(session.T("CLI-2137"));
            }

            List(session, "CLI-2125", plan.Delete);
            List(session, "CLI-2126", plan.Keep);
            if (plan.Deletes(ResetItem.License))
            {
                session.Warn(session.T("CLI-2138"));
            }

            // The same rule as every other destructive command.
            session.Warn(session.T("CLI-2120"));
            return AgentExitCodes.UserAbort;
        }

        // The licence-key warning is repeated on the confirmed run, because the dry-run output may
        // never have been seen.
        if (plan.Deletes(ResetItem.License))
        {
            session.Warn(session.T("CLI-2138"));
        }

        // The cloud release must happen before AgentReset.Execute, since the reset may remove the
        // cloud state and device key the release needs.
        if (paired)
        {
            await ReleaseAndUnpairAsync(session, ct).ConfigureAwait(false);
        }

        ResetPlan result = AgentReset.Execute(plan, session.Logger);

        List(session, "CLI-2140", result.Delete);
        List(session, "CLI-2141", result.Keep);
        // Unreadable secrets do not stop the reset. The file path is only reported so it can be
        // dealt with by hand.
        if (result.SecretsUnreadable)
        {
            session.Warn(session.T("CLI-2143", session.Paths.SecretsFile));
        }

        session.Success(session.T("CLI-2142"));
        return AgentExitCodes.Ok;
    }

    /// <summary>
    /// Releases the activation and removes the pairing before the local files go. If the environment
    /// cannot be loaded or the release fails, the reset still proceeds after a warning.
    /// </summary>
    private static async Task ReleaseAndUnpairAsync(CliSession session, CancellationToken ct)
    {
        AgentEnvironment? environment = LicenseCommand.TryLoadEnvironment(session);
        try
        {
            if (environment is null)
            {
                LicenseCommand.ReportRelease(
                    session,
                    new CloudReleaseAnswer(CloudReleaseStatus.Unreachable, 0, null));
                return;
            }

            // Unpair runs only after a release call that did not throw. An SdlException from
            // either step becomes a warning, and the local reset continues.
            try
            {
                LicenseCommand.ReportRelease(
                    session,
                    await environment.Cloud.ReleaseLicenseAsync(ct).ConfigureAwait(false));

                environment.Cloud.Unpair();
            }
            catch (SdlException error)
            {
                session.Warn(session.T("CLI-2144", session.Format(error.UserMessage)));
            }
        }
        finally
        {
            environment?.Dispose();
        }
    }

    private static void List(CliSession session, string heading, IReadOnlyList<ResetEntry> entries)
    {
        session.Console.WriteLine();
        session.Console.MarkupLine("[bold]" + CliSession.Escape(session.T(heading)) + "[/]");

        if (entries.Count == 0)
        {
            session.Line(session.T("CLI-2139"));
            return;
        }

        foreach (ResetEntry entry in entries)
        {
            session.Line(" - " + session.T(ItemCode(entry.Item), entry.Path ?? string.Empty));
        }
    }

    /// <summary>
    /// Items without a dedicated message fall back to the generic CLI-2136 text.
    /// </summary>
    private static string ItemCode(ResetItem item) => item switch
    {
        ResetItem.Results => "CLI-2127",
        ResetItem.Secrets => "CLI-2128",
        ResetItem.CloudConnection => "CLI-2130",
        ResetItem.License => "CLI-2132",
        ResetItem.EncryptionKey => "CLI-2133",
        ResetItem.Backups => "CLI-2135",
        _ => "CLI-2136",
    };
}
