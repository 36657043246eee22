/*
 * Removes leftover test databases through SQL operations created by the shared backup services,
 * which also record whether the sweep has run. A failed lookup leaves the sweep open, and a
 * warning work item is emitted only when the services grant the failure-report claim. Each
 * database is dropped separately, and the job reports at most one success item and one failed
 * item, each listing the database names separated by commas.
 */
using VelleTor.Core.Jobs;
using VelleTor.Core.Localization;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Drops leftover test databases once, reporting the outcome as work items. When the
/// lookup fails the sweep stays open for a later run and the failure is reported once.
/// </summary>
internal sealed class StartupCleanupJob : IJob
{
    private BackupOptions options;
    private BackupServices services;

    /// <summary>
    /// Initializes a new instance of the <see cref="StartupCleanupJob"/> class.
    /// </summary>
    /// <param name="options">The effective backup configuration.</param>
    /// <param name="services">The shared backup services.</param>
    public StartupCleanupJob(BackupOptions options, BackupServices services)
    {
        this.options = options;
        this.services = services;
    }

    /// <inheritdoc />
    public async Task ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The flag is read from the services rather than from this job, so a later run that uses
        // the same services skips the sweep.
        if (services.StartupCleanupDone)
        {
            return;
        }

        ISqlBackupOperations sql = services.CreateSql(options);
        IReadOnlyList<string> leftovers;
        try
        {
            leftovers = await sql.FindLeftoverTestDatabasesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            context.Log.Warning(new LocalizedMessage(
                "CORE-4020", ex.GetType().Name + ": " + ex.Message));
            // Every failed lookup logs its own warning, but the work item is posted only once.
            if (services.TryClaimStartupCleanupFailureReport())
            {
                await context.RunWorkAsync(null, (_, _) => Task.FromResult(JobOutcome.Warning(
                    new LocalizedMessage("RST-2003"))), cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        // The sweep is marked done before the drops, so a database that fails to drop is reported
        // now but later runs do not retry it.
        services.MarkStartupCleanupDone();
        if (leftovers.Count == 0)
        {
            return;
        }

        List<string> dropped = [];
        List<string> failed = [];
        foreach (string name in leftovers)
        {
            // If the run is cancelled between drops, the loop stops and neither report is posted,
            // even though the sweep is already marked done.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await sql.DropTestDatabaseAsync(name, cancellationToken).ConfigureAwait(false);
                dropped.Add(name);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed.Add(name);
                context.Log.Warning(new LocalizedMessage(
                    "CORE-4020",
                    $"Dropping '{name}': {ex.GetType().Name}: {ex.Message}"));
            }
        }

        // An empty list posts no item; with three leftovers all dropped, only the success item
        // appears.
        if (dropped.Count > 0)
        {
            LocalizedMessage message = new("RST-2001", string.Join(", ", dropped));
            await context.RunWorkAsync(null, (_, _) => Task.FromResult(JobOutcome.Success(message)), cancellationToken)
                .ConfigureAwait(false);
        }

        if (failed.Count > 0)
        {
            LocalizedMessage message = new("RST-2002", string.Join(", ", failed));
            await context.RunWorkAsync(null, (_, _) => Task.FromResult(JobOutcome.Failed(message)), cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
