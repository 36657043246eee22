namespace VelleTor.Core.Hosting;

/// <summary>
/// The things a reset can remove.
/// </summary>
public enum ResetItem
{
    /// <summary>
    /// One value per kind of thing a reset can remove, so each can be chosen on its own.
    /// </summary>
    Configuration,
    CloudConnection,
    CloudQueue,
    License,
    Secrets,
    EncryptionKey,
    Results,
    Logs,
    Backups,
    OtherFiles
}
