using Microsoft.Data.SqlClient;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

internal sealed record LongCommandResult(IReadOnlyList<SqlErrorRecord> Errors, bool Aborted)
{
    public static readonly LongCommandResult Ok = new(Array.Empty<SqlErrorRecord>(), false);
}

/// <summary>
/// Long server-side command (BACKUP/RESTORE/CHECKDB/DROP DATABASE): runs without a command timeout, reports progress from InfoMessage
/// and is cancelled through the token. With <c>returnErrors</c> the collected errors come back together with whether the command aborted;
/// otherwise any collected error is translated and thrown.
/// </summary>
internal static class SqlLongCommand
{
    /// <param name="returnErrors">Instead of throwing the translated error, return the collected errors with <see cref="LongCommandResult.Aborted" /> set when the command failed.</param>
    public static async Task<LongCommandResult> RunAsync(SqlConnectionFactory factory, string commandText, SqlErrorContext context,
        IProgress<int>? progress, Action<SqlCommand> addParameters, CancellationToken cancellationToken,
        bool returnErrors = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The connection is opened without a database, so commandText must name every database it
        // touches.
        await using SqlConnection connection = await factory.OpenAsync(null, cancellationToken).ConfigureAwait(false);
        // Errors up to severity 16 arrive via InfoMessage instead of aborting the batch; they are collected below.
        connection.FireInfoMessageEventOnUserErrors = true;

        var errors = new List<SqlErrorRecord>();
        bool aborted = false;
        connection.InfoMessage += OnInfoMessage;
        try
        {
            using SqlCommand command = SqlExec.Command(connection, commandText, timeoutSeconds: 0);
            addParameters(command);
            using CancellationTokenRegistration registration = cancellationToken.Register(static c => ((SqlCommand)c!).Cancel(), command);
            // ExecuteNonQuery runs synchronously on a dedicated long-running thread so InfoMessage
            // progress keeps arriving while the caller awaits.
            await Task.Factory.StartNew(
                () => command.ExecuteNonQuery(),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default).ConfigureAwait(false);
        }
        catch (SqlException exception) when (returnErrors && !cancellationToken.IsCancellationRequested)
        {
            // Only here is aborted set; errors gathered from InfoMessage alone leave aborted
            // false, since the batch went on.
            aborted = true;
            foreach (SqlError error in exception.Errors)
                errors.Add(new SqlErrorRecord(error.Number, error.Message));
            if (exception.Errors.Count == 0)
                errors.Add(new SqlErrorRecord(exception.Number, exception.Message));
        }
        catch (SqlException exception)
        {
            throw SqlErrorTranslator.Translate(exception, context, cancellationToken);
        }
        catch (InvalidOperationException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancelled command can also surface as InvalidOperationException rather than an SqlException.
            throw new OperationCanceledException(cancellationToken);
        }
        finally
        {
            // The handler is detached before returning so later use of the pooled connection does
            // not add to this list.
            connection.InfoMessage -= OnInfoMessage;
        }
        // A cancellation raised after the command completed still wins over any result or
        // collected errors.
        cancellationToken.ThrowIfCancellationRequested();

        if (returnErrors)
        {
            return new LongCommandResult(errors, aborted);
        }
        // Without returnErrors, any info-level error above class 10 fails the call even though the
        // command itself finished.
        if (errors.Count > 0)
            throw SqlErrorTranslator.Translate(errors, context, null);
        return LongCommandResult.Ok;

        void OnInfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            foreach (SqlError record in e.Errors)
            {
                // Class 10 or lower is informational (progress); above 10 is an error.
                if (record.Class > 10)
                {
                    errors.Add(new SqlErrorRecord(record.Number, record.Message));
                }
                else if (progress is not null && SqlBackupRunner.ParsePercent(record.Number, record.Message) is { } percent)
                {
                    progress.Report(percent);
                }
            }
        }
    }
}
