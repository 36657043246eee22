namespace VelleTor.Modules.Backup;

/// <summary>Unpacks a package back into a SQL Server backup file; returns the number of bytes written.</summary>
internal interface IBackupUnpacker
{
    /// <summary>
    /// The byte count returned is the size of the backup file that was written.
    /// </summary>
    Task<long> UnpackAsync(string sdlbPath, string bakPath, CancellationToken cancellationToken);
}
