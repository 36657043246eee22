using System.Globalization;
using System.Text.Json;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>Shared upload and read handling for the HTTP drive targets.</summary>
public abstract class DriveTargetBase : IBackupTarget, IAsyncDisposable
{
    /// <summary>Maximum number of resume attempts.</summary>
    private const int MaxResumeAttempts = 5;

    private readonly string _provider;
    private readonly int _chunkSize;

    /// <summary>Creates a drive target.</summary>
    /// <param name="id">Target id.</param>
    /// <param name="type">Target type.</param>
    /// <param name="location">Display location.</param>
    /// <param name="provider">Provider display name.</param>
    /// <param name="http">HTTP runner.</param>
    /// <param name="time">Injected clock.</param>
    /// <param name="chunkSize">Upload chunk size in bytes.</param>
    internal DriveTargetBase(string id, TargetType type, string location, string provider, DriveHttp http, TimeProvider time, int chunkSize)
    {
        // Only the id is validated; the location and provider are display text.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Id = id;
        Type = type;
        Location = location;
        _provider = provider;
        Http = http;
        Time = time;
        _chunkSize = chunkSize;
    }

    /// <summary>Target id.</summary>
    public string Id { get; }

    /// <summary>Target type.</summary>
    public TargetType Type { get; }

    /// <summary>Display location.</summary>
    public string Location { get; }

    /// <summary>HTTP runner.</summary>
    internal DriveHttp Http { get; }

    /// <summary>Injected clock.</summary>
    internal TimeProvider Time { get; }

    /// <summary>Upload chunk size in bytes.</summary>
    internal int ChunkSize => _chunkSize;

    /// <summary>Lists the remote files.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Remote files.</returns>
    public abstract Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken cancellationToken);

    /// <summary>Deletes a remote file.</summary>
    /// <param name="remoteName">Remote name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Completion task.</returns>
    public abstract Task DeleteAsync(string remoteName, CancellationToken cancellationToken);

    /// <inheritdoc />
    public async Task<RemoteFile> UploadAsync(string localFile, string remoteName, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localFile);
        TargetFiles.ValidateRemoteName(remoteName);
        await using var source = new FileStream(
            localFile, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The length is taken once at open and is passed as the exact byte count the upload must
        // send.
        return await UploadStreamAsync(source, source.Length, remoteName, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Stream> OpenReadAsync(string remoteName, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        var stream = await TryOpenReadAsync(remoteName, cancellationToken).ConfigureAwait(false);
        // A null from TryOpenReadAsync means the file is missing; this method reports it as
        // TGT-2034, while ReadTextAsync returns null for the same case.
        return stream ?? throw new TargetException(
            new LocalizedMessage("TGT-2034", Id, remoteName),
            $"Target '{Id}' ({_provider}): {remoteName} does not exist.");
    }

    /// <inheritdoc />
    public async Task<string?> ReadTextAsync(string remoteName, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        var stream = await TryOpenReadAsync(remoteName, cancellationToken).ConfigureAwait(false);
        if (stream is null)
        {
            return null;
        }

        // The read stream is disposed once the text is read, on both success and failure.
        await using (stream.ConfigureAwait(false))
        using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
        {
            return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task WriteTextAsync(string remoteName, string content, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        ArgumentNullException.ThrowIfNull(content);
        // No byte order mark is written, so the uploaded length equals the encoded text and the
        // probe reads back byte for byte.
        var bytes = new System.Text.UTF8Encoding(false).GetBytes(content);
        using var source = new MemoryStream(bytes, writable: false);
        await UploadStreamAsync(source, bytes.Length, remoteName, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<TargetHealth> TestAsync(CancellationToken cancellationToken)
    {
        var probe = TargetFiles.NewProbeName();
        // A fresh GUID per run means a stale read of an earlier probe cannot compare equal.
        var content = $"VelleTor target test {Guid.NewGuid():N}";
        try
        {
            await WriteTextAsync(probe, content, cancellationToken).ConfigureAwait(false);
            var read = await ReadTextAsync(probe, cancellationToken).ConfigureAwait(false);
            // The probe is deleted before the comparison, so a content mismatch still leaves
            // nothing behind. If the write, read or delete throws, the probe stays and
            // CleanupIncompleteAsync removes it later.
            await DeleteAsync(probe, cancellationToken).ConfigureAwait(false);
            return string.Equals(read, content, StringComparison.Ordinal)
                ? new TargetHealth(Id, true, new LocalizedMessage("TGT-0002", Id), null)
                : new TargetHealth(Id, false, new LocalizedMessage("TGT-2019", Id, Location), "Probe content differs.");
        }
        catch (TargetException exception)
        {
            return new TargetHealth(Id, false, exception.UserMessage, exception.Message);
        }
    }

    /// <inheritdoc />
    public async Task<int> CleanupIncompleteAsync(TimeSpan olderThan, CancellationToken cancellationToken)
    {
        // Cutoff example: at 12:00 UTC with olderThan of 1 hour, the cutoff is 11:00, and probes
        // modified at or before 11:00 go.
        var cutoff = Time.GetUtcNow() - olderThan;
        var removed = 0;
        var entries = await ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var entry in entries)
        {
            // Only probe names are ever deleted here, so backup files are never touched. The test
            // is inclusive: an entry stamped exactly at the cutoff is removed. With a zero age, a
            // probe that a concurrent TestAsync has just written also qualifies.
            if (TargetFiles.IsProbe(entry.Name) && entry.LastModifiedUtc <= cutoff)
            {
                await DeleteAsync(entry.Name, cancellationToken).ConfigureAwait(false);
                removed++;
            }
        }

        return removed;
    }

    /// <inheritdoc />
    public virtual ValueTask DisposeAsync()
    {
        // The target owns its HTTP runner and disposes it here; overrides should call this base
        // method.
        Http.Dispose();
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }

    /// <summary>Builds the size-mismatch target exception.</summary>
    /// <param name="remoteName">Remote name.</param>
    /// <param name="actual">Service-observed size.</param>
    /// <param name="expected">Expected size.</param>
    /// <returns>Target exception.</returns>
    internal TargetException SizeMismatch(string remoteName, long actual, long expected) =>
        new(
            new LocalizedMessage("TGT-2006", Id, remoteName, actual.ToString(CultureInfo.InvariantCulture), expected.ToString(CultureInfo.InvariantCulture)),
            $"Target '{Id}' ({_provider}): {remoteName} stored {actual} bytes, expected {expected}.",
            transient: true);

    /// <summary>Uploads a seekable source under the given remote name.</summary>
    /// <param name="source">Seekable stream of exactly <paramref name="length"/> bytes.</param>
    /// <param name="length">Total byte length.</param>
    /// <param name="remoteName">Remote name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Finished remote file.</returns>
    internal abstract Task<RemoteFile> UploadStreamAsync(Stream source, long length, string remoteName, CancellationToken cancellationToken);

    /// <summary>Opens a remote file for reading, or null when missing.</summary>
    /// <param name="remoteName">Remote name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Read stream, or null.</returns>
    internal abstract Task<Stream?> TryOpenReadAsync(string remoteName, CancellationToken cancellationToken);

    /// <summary>Parses a JSON body, returning null on malformed input.</summary>
    /// <param name="body">Body text.</param>
    /// <returns>Document, or null.</returns>
    internal static JsonDocument? TryParse(string body)
    {
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            // Only malformed JSON maps to null; a null body still throws from Parse. The caller
            // owns and must dispose the returned document.
            return null;
        }
    }

    /// <summary>Reads an RFC 3339 timestamp property, falling back to <paramref name="fallback"/>.</summary>
    /// <param name="element">JSON element.</param>
    /// <param name="property">Property name.</param>
    /// <param name="fallback">Fallback time.</param>
    /// <returns>Parsed time.</returns>
    internal static DateTimeOffset ParseTime(JsonElement element, string property, DateTimeOffset fallback)
    {
        return element.TryGetProperty(property, out var value)
               && value.ValueKind == JsonValueKind.String
               && DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>Reads a size expressed as either a JSON number or a decimal string.</summary>
    /// <param name="element">JSON element.</param>
    /// <returns>Size, zero when unreadable.</returns>
    internal static long ParseSize(JsonElement element)
    {
        if (!element.TryGetProperty("size", out var size))
        {
            // A missing "size" reads as 0, the same as an unreadable one.
            return 0L;
        }

        // A numeric "size" goes through GetInt64, which throws for fractions or values beyond
        // long. A string size uses NumberStyles.None, so a sign, whitespace, separators or an
        // overflowing value all give 0 instead.
        return size.ValueKind switch
        {
            JsonValueKind.String when long.TryParse(size.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) => value,
            JsonValueKind.Number => size.GetInt64(),
            _ => 0L
        };
    }
}
