using System.Globalization;
using VelleTor.Core;
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;
using VelleTor.Core.Notifications;
using VelleTor.Core.Results;
using VelleTor.Core.Security;

namespace VelleTor.Modules.Analysis;

/// <summary>The HealthScan task's logic — one probe of the server per run, scored against the fixed model,
/// the result saved for the monitor; a red server is announced through the operator's SMTP profile.</summary>
internal sealed class HealthScanJob(AnalysisOptions options, AnalysisServices services) : IJob
{
    /// <inheritdoc />
    public async Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        // A null context is refused before the licence check, so a misuse never looks like an
        // unlicensed run that returned quietly.
        System.ArgumentNullException.ThrowIfNull(context);

        // The same module check the monitor HTTP boundary uses guards the job body itself.
        if (services.License is { } license && !license.Current.HasModule("analysis")) {
            // An unlicensed run exits with no log, no saved file and no alert.
            return;
        }

        // The file key is the connection section's name — the one identity the watch list and the monitor's
        // Mappings share. The server's self-reported name drifts with instance moves, label rewrites and
        // availability-group failovers, and a key that drifts strands the last-good file.
        var serverLabel = options.Connection.Server;
        context.Log.Info(new LocalizedMessage("ANL-5101", serverLabel));

        // Fragmentation is opt-in. The log says when it was skipped, so an empty fragmentation
        // list is not read as clean.
        if (!options.FragmentationCheck) {
            context.Log.Info(new LocalizedMessage("ANL-5103"));
        }

        // The exclusion is recorded in the run log, or it would vanish without a trace.
        var skipped = options.ExcludeDatabases.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        if (skipped.Count > 0) {
            context.Log.Info(new LocalizedMessage("ANL-5104", string.Join(", ", skipped)));
        }

        // The gather+score+save runs under the module lock. After it returns, nothing reads JobContext, so the
        // notification below is dispatched outside the lock — a slow SMTP server must never hold it.
        HealthScan? scan = null;
        // The lambda fills scan and returns the outcome. When the probe or the save throws, scan
        // stays null and no alert is sent.
        await context.RunWorkAsync(work: async (item, token) =>
        {
            // The snapshot timestamp is the start of the probe, not the save: on a large server the probe
            // outlives a backup's completion and an index rebuild, and a "backup completed N minutes ago"
            // computed at save time is minutes optimistic.
            var started = context.Clock.GetUtcNow();
            var result = await services.CreateSource(options)
                .ScanAsync(options, started, token)
                .ConfigureAwait(false);

            // The agent's delivery identity, whatever the source wrote — the monitor dedups redeliveries by it.
            scan = result with { AgentScanId = item.RunId };
            // Logs the name the server reports about itself, while the file and the monitor key
            // stay on the connection's section name.
            context.Log.Info(new LocalizedMessage("ANL-5102", scan.Server.ServerName,
                scan.Server.Version, scan.Server.Edition));

            SavedScan saved;
            // Only I/O and permission failures are wrapped here; any other exception passes
            // through unchanged.
            try {
                saved = services.Store.Save(scan);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // The exception message can carry a path or connection text, so it is redacted
                // before it goes into the log or the exception.
                var redacted = SecretRedactor.Redact(ex.Message);
                throw new SdlException(new LocalizedMessage("ANL-5013", redacted),
                    "The scan result could not be saved: " + redacted);
            }

            context.Log.Info(new LocalizedMessage("ANL-5105",
                DurationText.Format(context.Clock.GetUtcNow() - started), saved.FileName));

            var summary = new LocalizedMessage("ANL-5001", Number(scan.Score),
                Number(scan.RedCount), Number(scan.YellowCount), Number(scan.NotCheckedCount),
                Number(scan.Server.DatabaseCount));
            // A red scan finishes as Warning, not as a failure, because the scan itself succeeded.
            return new JobOutcome(scan.RedCount > 0 ? JobStatus.Warning : JobStatus.Success, summary) {
                SizeBytes = saved.SizeBytes,
                Checksum = saved.Sha256
            };
        }, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The alert is a by-product of a red-state scan, not of a red RunWorkAsync — a Warning outcome comes
        // back from a successful scan here, so this is the only point that can tell the two apart.
        if (scan is { RedCount: > 0 } red) {
            await SendAlertAsync(context, red).ConfigureAwait(false);
        }
    }

    /// <summary>Emails the operator about a red server through the notifier — the module taps the SMTP
    /// profile VelleTor already owns and never stores a credential of its own.</summary>
    private static async Task SendAlertAsync(JobContext context, HealthScan scan)
    {
        string Catalog(LocalizedMessage message) => context.Catalog.Format(message, context.Language);

        var details = new List<LocalizedMessage> { new("ANL-6002", Number(scan.Score)) };
        // Only Red findings are listed; Yellow and NotChecked findings are counted in the subject
        // but get no detail line.
        foreach (var finding in scan.Findings.Where(f => f.Priority == FindingPriority.Red)) {
            var insight = Catalog(AnalysisMessages.Text(finding));
            var remedy = Catalog(AnalysisMessages.Advice(finding));
            // Server-level findings have no database, so they take the message that has no
            // database slot.
            details.Add(string.IsNullOrEmpty(finding.Database)
                ? new LocalizedMessage("ANL-6004", insight, remedy)
                : new LocalizedMessage("ANL-6003", finding.Database, insight, remedy));
        }

        // The sending machine's name goes into the email, so the operator can tell which agent
        // raised the alert.
        var composer = new EmailComposer(context.Catalog, () => context.Language,
            Environment.MachineName);
        var email = composer.Alert(NotificationKind.HealthAlert,
            new LocalizedMessage("ANL-6001", scan.Server.ServerName, Number(scan.RedCount)),
            details);

        // The alert is sent with CancellationToken.None — never the job's token, which may already be spent.
        await context.Notifier.SendAsync(email, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Invariant digits, so counts in messages do not gain culture-specific group separators.
    /// </summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
