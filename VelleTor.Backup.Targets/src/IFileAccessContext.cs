namespace VelleTor.Backup.Targets;

/// <summary>The account a file-system target works as.</summary>
public interface IFileAccessContext : IDisposable
{
    /// <summary>The account named in access errors.</summary>
    string AccountName { get; }

    /// <summary>Runs a file operation as this account.</summary>
    Task<T> RunAsync<T>(Func<Task<T>> action);
}
