namespace VelleTor.Backup.Targets;

/// <summary>Opens sessions to one FTP, FTPS or SFTP server, and names what their failures mean.</summary>
internal interface IRemoteConnector
{
    Task<IRemoteSession> ConnectAsync(CancellationToken cancellationToken);

    /// <summary>The stable error for a failure of this protocol's library.</summary>
    TargetException Map(Exception exception, string targetId, string location);
}

/// <summary>One connected session; paths are POSIX paths on the server.</summary>
internal interface IRemoteSession : IAsyncDisposable
{
    /// <summary>Creates the directory and its missing parents.</summary>
    Task EnsureDirectoryAsync(string directory, CancellationToken cancellationToken);

    /// <summary>Writes the stream to the path, replacing a file of that name.</summary>
    Task UploadAsync(Stream source, string remotePath, CancellationToken cancellationToken);

    /// <summary>The regular files in the directory; none when it does not exist.</summary>
    Task<IReadOnlyList<RemoteFile>> ListAsync(string directory, CancellationToken cancellationToken);

    /// <summary>The size of a file, or null when it does not exist.</summary>
    Task<long?> GetSizeAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>Renames, replacing an existing destination.</summary>
    Task RenameAsync(string from, string to, CancellationToken cancellationToken);

    /// <summary>Deletes a file; one already gone is no error.</summary>
    Task DeleteAsync(string remotePath, CancellationToken cancellationToken);

    /// <summary>A small file's bytes, or null when it does not exist.</summary>
    Task<byte[]?> ReadAllBytesAsync(string remotePath, CancellationToken cancellationToken);

    Task WriteAllBytesAsync(byte[] content, string remotePath, CancellationToken cancellationToken);

    /// <summary>A read stream that needs this session open, or null when the file does not exist.</summary>
    Task<Stream?> OpenReadAsync(string remotePath, CancellationToken cancellationToken);
}
