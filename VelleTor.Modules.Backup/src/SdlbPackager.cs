using VelleTor.Backup.Packaging;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Packs a .bak into an encrypted .sdlb and back (<see cref="SdlbWriter"/>, <see cref="SdlbReader"/>)
/// under the master key from the vault. Each output is written to a <c>.partial</c> file beside it and
/// renamed when complete, so a broken run never leaves a file that looks finished.
/// </summary>
internal sealed class SdlbPackager(Func<MasterKey> masterKey) : IBackupPackager, IBackupUnpacker
{
    private const int BufferSize = 1024 * 1024;

    public async Task<SdlbWriteResult> PackageAsync(string bakPath, string sdlbPath, SdlbMetadata metadata,
        IProgress<long>? progress, CancellationToken cancellationToken)
    {
        string partial = sdlbPath + ".partial";
        SdlbWriteResult result;
        using (MasterKey key = masterKey())
        await using (FileStream source = OpenRead(bakPath))
        await using (FileStream output = Create(partial))
        {
            result = await SdlbWriter.WriteAsync(source, output, key, metadata,
                new SdlbWriteOptions { Progress = progress }, cancellationToken).ConfigureAwait(false);
        }

        File.Move(partial, sdlbPath, overwrite: true);
        return result;
    }

    public async Task<long> UnpackAsync(string sdlbPath, string bakPath, CancellationToken cancellationToken)
    {
        string partial = bakPath + ".partial";
        SdlbReadResult result;
        using (MasterKey key = masterKey())
        await using (FileStream source = OpenRead(sdlbPath))
        await using (FileStream output = Create(partial))
        {
            result = await SdlbReader.DecryptAsync(source, output, key, cancellationToken).ConfigureAwait(false);
        }

        File.Move(partial, bakPath, overwrite: true);
        return result.OriginalLength;
    }

    private static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
        BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);

    private static FileStream Create(string path) => new(path, FileMode.Create, FileAccess.Write, FileShare.None,
        BufferSize, FileOptions.Asynchronous);
}
