namespace VelleTor.Backup.Targets;

/// <summary>
/// A place backups are kept: a flat folder of files, whatever the protocol behind it. Failures
/// surface as <see cref="TargetException"/>.
/// </summary>
public interface IBackupTarget : IAsyncDisposable
{
    string Id { get; }

    TargetType Type { get; }

    /// <summary>Display-safe location: no password or key.</summary>
    string Location { get; }

    /// <summary>Stores a local file under <paramref name="remoteName"/>, replacing one of that name.</summary>
    Task<RemoteFile> UploadAsync(string localFile, string remoteName, CancellationToken cancellationToken);

    /// <summary>The files in the target's folder; a folder not there yet holds none.</summary>
    Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken cancellationToken);

    /// <summary>Deletes a file; one already gone is no error.</summary>
    Task DeleteAsync(string remoteName, CancellationToken cancellationToken);

    Task<Stream> OpenReadAsync(string remoteName, CancellationToken cancellationToken);

    /// <summary>A small UTF-8 file, or null when it does not exist.</summary>
    Task<string?> ReadTextAsync(string remoteName, CancellationToken cancellationToken);

    Task WriteTextAsync(string remoteName, string content, CancellationToken cancellationToken);

    /// <summary>Writes, reads back and deletes a probe file.</summary>
    Task<TargetHealth> TestAsync(CancellationToken cancellationToken);

    /// <summary>Removes this program's own leftovers older than <paramref name="olderThan"/>; returns how many.</summary>
    Task<int> CleanupIncompleteAsync(TimeSpan olderThan, CancellationToken cancellationToken);
}
