using System.CommandLine;
using VelleTor.Cli.Interop;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Core.Cloud;
using VelleTor.Core.Hosting;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;

namespace VelleTor.Cli.Commands;

/// <summary>
/// The licence commands. `show` prints the current licence. `activate` verifies the key and, when
/// the agent is configured, registers the activation in the cloud. `deactivate` asks for confirmation
/// and then releases the activation.
/// </summary>
internal static class LicenseCommand
{
    /// <summary>
    /// Builds the `license` command group with its `show`, `activate` and `deactivate` subcommands.
    /// Each action runs through session.ExecuteAsync, which receives the command label and the
    /// cancellation token.
    /// </summary>
    public static Command Create(CliSession session)
    {
        var show = new Command("show", session.T("CLI-0071"));
        show.SetAction((_, ct) => session.ExecuteAsync("license show", _ => ShowAsync(session), ct));

        var key = new Argument<string>("key") { Description = session.T("CLI-0073") };
        var activate = new Command("activate", session.T("CLI-0072")) { key };
        activate.SetAction((parse, ct) =>
        {
            string? value = parse.GetValue(key);
            return session.ExecuteAsync("license activate", token => ActivateAsync(session, value, token), ct);
        });

        var yes = new Option<bool>("--yes") { Description = session.T("CLI-0075") };
        var deactivate = new Command("deactivate", session.T("CLI-0074")) { yes };
        deactivate.SetAction((parse, ct) =>
        {
            bool confirmed = parse.GetValue(yes);
            return session.ExecuteAsync("license deactivate", token => DeactivateAsync(session, confirmed, token), ct);
        });

        var root = new Command("license", session.T("CLI-0070"));
        root.Add(show);
        root.Add(activate);
        root.Add(deactivate);
        return root;
    }

    private static Task<int> ShowAsync(CliSession session)
    {
        // Prints the stored licence state first. The organisation line is added only for a paired
        // machine whose cloud state carries a non-empty organisation name.
        Print(session, session.CreateLicense().Current);
        CloudState cloud = new CloudStateStore(session.Paths.CloudStateFile).Current;
        if (cloud.IsPaired && !string.IsNullOrEmpty(cloud.OrgName))
        {
            session.Line(session.T("CLI-2145", cloud.OrgName));
        }

        return Task.FromResult(AgentExitCodes.Ok);
    }

    /// <summary>
    /// Activates the given key. The cloud registration result is reported only when it is
    /// Confirmed or Unreachable; any other status prints no extra line.
    /// </summary>
    private static async Task<int> ActivateAsync(CliSession session, string key, CancellationToken ct)
    {
        LicenseService service = session.CreateLicense();

        // The cloud half of an activation is only tried when the agent is configured.
        AgentEnvironment? environment = null;
        try
        {
            // A config file that exists but fails to load counts the same as no config. The key is
            // then verified without the cloud half instead of the command failing.
            try
            {
                environment = new ConfigStore(session.Paths.ConfigFile).Exists ? session.LoadEnvironment() : null;
            }
            catch (SdlException)
            {
                environment = null;
            }

            LicenseActivation activation = await service.ActivateAsync(
                key,
                environment?.Cloud,
                ct).ConfigureAwait(false);

            session.Success(session.T(
                "CLI-2075",
                ProductInfo.PlanName(session.Catalog, session.Culture, activation.State.Plan)));
            // Other CloudActivationStatus values fall through silently, so only these two outcomes
            // get a message.
            switch (activation.CloudStatus)
            {
                case CloudActivationStatus.Confirmed:
                    session.Success(session.T("CLI-2105"));
                    break;
                case CloudActivationStatus.Unreachable:
                    session.Warn(session.T("CLI-2106"));
                    break;
            }

            Print(session, activation.State);
            return AgentExitCodes.Ok;
        }
        finally
        {
            // The environment is disposed even when activation throws, because it may hold open
            // resources from LoadEnvironment.
            environment?.Dispose();
        }
    }

    private static async Task<int> DeactivateAsync(CliSession session, bool confirmed, CancellationToken ct)
    {
        // Releasing a device is an account-side change, so it is confirmed first.
        bool paired = new CloudStateStore(session.Paths.CloudStateFile).Current.IsPaired;
        // Without --yes nothing is changed. The command only explains the effect and exits with
        // UserAbort, so scripts can tell it apart from success.
        if (!confirmed)
        {
            session.Line(session.T("CLI-2116"));
            if (paired)
            {
                session.Line(session.T("CLI-2117"));
            }

            session.Line(session.T("CLI-2118"));
            session.Line(session.T("CLI-2119"));
            session.Warn(session.T("CLI-2120"));
            return AgentExitCodes.UserAbort;
        }

        // The environment is loaded only for a paired machine. An unpaired one has no cloud
        // activation to release, so the cloud argument stays null.
        AgentEnvironment? environment = paired ? TryLoadEnvironment(session) : null;
        try
        {
            LicenseDeactivation deactivation = await session.CreateLicense()
                .DeactivateAsync(environment?.Cloud, ct).ConfigureAwait(false);

            // When the machine is paired but its environment could not be loaded, no cloud call
            // was possible. The result is then reported as Unreachable with zero released
            // devices rather than using whatever the service returned.
            CloudReleaseAnswer answer = paired && environment is null
                ? new CloudReleaseAnswer(CloudReleaseStatus.Unreachable, 0, null)
                : deactivation.CloudAnswer;
            ReportRelease(session, answer);
            session.Success(session.T("CLI-2124"));

            Print(session, deactivation.State);
            return AgentExitCodes.Ok;
        }
        finally
        {
            environment?.Dispose();
        }
    }

    /// <summary>
    /// The agent environment, or null when it is not configured or cannot be loaded. A machine that
    /// is not set up has no cloud half to run, so <c>license</c> still works there.
    /// </summary>
    internal static AgentEnvironment? TryLoadEnvironment(CliSession session)
    {
        try
        {
            return new ConfigStore(session.Paths.ConfigFile).Exists ? session.LoadEnvironment() : null;
        }
        catch (SdlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shared by `license deactivate` and `reset`. Statuses other than the three listed print
    /// nothing.
    /// </summary>
    internal static void ReportRelease(CliSession session, CloudReleaseAnswer answer)
    {
        switch (answer.Status)
        {
            case CloudReleaseStatus.Released:
                session.Success(session.T(
                    "CLI-2121",
                    answer.Released.ToString(session.Culture)));
                break;
            case CloudReleaseStatus.Unreachable:
                session.Warn(session.T("CLI-2122"));
                break;
            case CloudReleaseStatus.Refused:
                // A Refused answer without an error object still fills the message
                // placeholder, with an empty string.
                session.Warn(session.T("CLI-2123", answer.Error is null ? string.Empty : session.Format(answer.Error)));
                break;
        }
    }

    private static void Print(CliSession session, LicenseState state)
    {
        session.Line(session.T("CLI-2070", ProductInfo.PlanName(session.Catalog, session.Culture, state.Plan)));
        session.Line(session.T(
            "CLI-2071",
            state.Modules.Count == 0 ? session.T("CLI-2041") : string.Join(", ", state.Modules)));
        // Missing dates and an empty module list all print the same CLI-2041 text.
        session.Line(session.T("CLI-2072", state.ExpiresAt is { } expires ? session.FormatTime(expires) : session.T("CLI-2041")));
        session.Line(session.T("CLI-2073", state.Source switch
        {
            LicenseSource.Key => session.T("CLI-2077"),
            LicenseSource.Cloud => session.T("CLI-2078"),
            _ => session.T("CLI-2076"),
        }));
        session.Line(session.T("CLI-2074", state.LastVerifiedAt is { } checkedAt ? session.FormatTime(checkedAt) : session.T("CLI-2041")));

        // Unknown or future status values fall to the default warning rather than printing
        // nothing.
        switch (state.Status)
        {
            case LicenseStatus.Free:
                session.Line(session.T("CLI-2079"));
                break;
            case LicenseStatus.Active:
                session.Success(session.T("CLI-2080"));
                break;
            case LicenseStatus.Grace:
                session.Warn(session.Format(new LocalizedMessage(
                    "LIC-1003",
                    Day(state.ExpiresAt),
                    Day(state.GraceEndsAt))));
                break;
            case LicenseStatus.Expired:
                session.Warn(session.Format(new LocalizedMessage("LIC-1002", Day(state.ExpiresAt))));
                break;
            case LicenseStatus.WrongServer:
                session.Warn(session.Format(new LocalizedMessage("LIC-1004")));
                break;
            default:
                session.Warn(session.T("CLI-2081"));
                break;
        }
    }

    /// <summary>
    /// Formats as a UTC calendar day with invariant culture, so the licence messages show the same
    /// date on every locale. For example, 2024-03-01T01:00+02:00 prints as 2024-02-29.
    /// </summary>
    private static string Day(DateTimeOffset? value) =>
        value is { } v ? v.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
}
