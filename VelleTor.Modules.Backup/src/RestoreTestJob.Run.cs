using System.Globalization;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core;
using VelleTor.Core.Jobs;

namespace VelleTor.Modules.Backup;

internal sealed partial class RestoreTestJob
{
    /// <summary>
    /// The run: the source target and its manifest, the instance's restore privilege, the leftovers of a
    /// crashed run, then each selected database in turn within the time limit. Each test database is
    /// dropped again, and the proofs earned are sent even when the run times out or is cancelled.
    /// </summary>
    private async Task RunAsync(JobContext context, BackupProgressReporter progress, CancellationToken cancellationToken)
    {
        ExecutionLog log = context.Log;
        TargetOptions? source = _job.ResolveSourceTarget(_options);
        if (source == null)
        {
            await context.RunWorkAsync(null, (_, _) => Task.FromResult(JobOutcome.Failed(new("RST-2021", [JobLabel]))),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        ISqlBackupOperations sql = _services.CreateSql(_options);
        ServerInfo server = await sql.ProbeAsync(cancellationToken).ConfigureAwait(false);

        // A source that cannot be opened or read fails the run before any restore work starts.
        IBackupTarget? target = null;
        BackupManifest manifest;
        try
        {
            target = _services.OpenTarget(source, _options.OAuth);
            manifest = await ManifestStore.ReadAsync(target, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (target != null)
            {
                await target.DisposeAsync().ConfigureAwait(false);
            }

            log.Warning(new("CORE-4020", [ex.GetType().Name + ": " + ex.Message]));
            await context.RunWorkAsync(null, (_, _) => Task.FromResult(JobOutcome.Failed(new("RST-1001", [source.Id]))),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        await using (target.ConfigureAwait(false))
        {
            // Without CONTROL SERVER the first restore would fail on every database; say so once.
            try
            {
                await sql.EnsureRestorePrivilegeAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SdlException ex) when (Translate(ex, JobLabel) is { } denied)
            {
                await context.RunWorkAsync(null, (_, _) => Task.FromResult(denied), cancellationToken).ConfigureAwait(false);
                return;
            }

            log.Info(new("RST-3004"));
            await DropLeftoversAsync(context, sql, cancellationToken).ConfigureAwait(false);

            // A run started for one database (the UI's Test Now) tests only that one.
            string? requested = context.Parameters.TryGetValue(DatabaseParameter, out string? name)
                                && !string.IsNullOrWhiteSpace(name)
                ? name.Trim()
                : null;
            DatabaseSelection selection = requested == null
                ? _job.Databases
                : new DatabaseSelection { AllUserDatabases = false, Include = [requested] };
            IReadOnlyList<DatabaseInfo> databases = (await sql.SelectAsync(selection, cancellationToken)
                .ConfigureAwait(false)).Selected;
            log.Info(new("RST-3001", [JobLabel, source.Id, databases.Count.ToString(CultureInfo.InvariantCulture)]));

            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(Limit);
            Run run = new(context, sql, server, source, target, manifest, progress, limit, cancellationToken);
            int started = 0;
            try
            {
                foreach (DatabaseInfo database in databases)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (TimeUp(run))
                    {
                        break;
                    }

                    progress.Database(database.Name, ++started, databases.Count);
                    await TestDatabaseAsync(run, database).ConfigureAwait(false);
                }

                // The databases the time limit left out are named, so the next run is not mistaken for complete.
                List<string> untested = databases.Skip(started).Select(d => d.Name).ToList();
                if (TimeUp(run) && untested.Count > 0)
                {
                    await context.RunWorkAsync(null, (_, _) => Task.FromResult(JobOutcome.Warning(
                        new("RST-2028", [JobLabel, string.Join(", ", untested)]))), cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                await SendProofAsync(run).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Restores and checks one database as one result, and drops its test database again whatever happened.
    /// When the time limit ends the step, the database fails with RST-2027.
    /// </summary>
    private async Task TestDatabaseAsync(Run run, DatabaseInfo database)
    {
        DbState state = new();
        bool leftBehind = false;
        await run.Context.RunWorkAsync(database.Name, async (item, token) =>
        {
            try
            {
                return await RestoreAndCheckAsync(run, item, database, state, token).ConfigureAwait(false);
            }
            catch (Exception) when (TimeUp(run))
            {
                // Whatever the cancelled step threw, the cause is the time limit.
                run.TimedOut = true;
                return JobOutcome.Failed(new("RST-2027", [database.Name,
                    ((int)Limit.TotalMinutes).ToString(CultureInfo.InvariantCulture)]));
            }
            catch (SdlException ex) when (Translate(ex, database.Name) is { } translated)
            {
                return translated;
            }
            finally
            {
                leftBehind = await DropAsync(run, database.Name, state.TestName).ConfigureAwait(false);
            }
        }, run.Limit.Token).ConfigureAwait(false);

        if (state.Proof != null)
        {
            run.Proofs.Add(state.Proof);
        }

        if (leftBehind)
        {
            await run.Context.RunWorkAsync(database.Name, (_, _) => Task.FromResult(JobOutcome.Warning(
                new("RST-2020", [database.Name, state.TestName!]))), run.Outer).ConfigureAwait(false);
        }
    }

    /// <summary>The time limit, and not the caller, stopped the run.</summary>
    private static bool TimeUp(Run run) =>
        run.TimedOut || (run.Limit.IsCancellationRequested && !run.Outer.IsCancellationRequested);
}
