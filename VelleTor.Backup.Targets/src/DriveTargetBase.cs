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
            isTransient: true);

    /// <summary>
    /// Sends <paramref name="source"/> in chunks of <see cref="ChunkSize"/> through
    /// <paramref name="send"/> until the provider reports the file complete. After a transient
    /// failure it asks the session how far it got (<paramref name="query"/>), waits, and goes on from
    /// there, at most <see cref="MaxResumeAttempts"/> times. An empty source is one empty chunk. A
    /// session the provider no longer holds becomes a transient failure, so the upload starts over.
    /// </summary>
    /// <param name="source">Seekable stream of exactly <paramref name="length"/> bytes.</param>
    /// <param name="length">Total byte length.</param>
    /// <param name="send">Sends the bytes at an offset; returns the session's answer.</param>
    /// <param name="query">Asks the session for its committed offset.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The final answer, with the stored size and time.</returns>
    internal async Task<ChunkResult> RunChunksAsync(
        Stream source,
        long length,
        Func<long, ReadOnlyMemory<byte>, CancellationToken, Task<ChunkResult>> send,
        Func<CancellationToken, Task<ChunkResult>> query,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[(int)Math.Clamp(length, 1, _chunkSize)];
        var offset = 0L;
        var resumes = 0;
        var ask = false;
        while (true)
        {
            ChunkResult result;
            try
            {
                // Everything sent without a final answer, or a failure before: the session knows where it stands.
                if (ask || (length > 0 && offset >= length))
                {
                    result = await query(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    source.Seek(offset, SeekOrigin.Begin);
                    var want = (int)Math.Min(buffer.Length, length - offset);
                    var read = await source.ReadAtLeastAsync(buffer.AsMemory(0, want), want, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
                    if (read < want)
                    {
                        throw new IOException("The source ended before its declared length.");
                    }

                    // The buffer is reused only after the send, retries included, has returned.
                    result = await send(offset, buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (TargetException exception) when (exception.IsTransient && resumes < MaxResumeAttempts)
            {
                resumes++;
                ask = true;
                // 2, 4, 8, 16, 32 seconds.
                await Http.Delay(TimeSpan.FromSeconds(1 << resumes), cancellationToken).ConfigureAwait(false);
                continue;
            }
            catch (UploadSessionLostException)
            {
                throw new TargetException(
                    new LocalizedMessage("TGT-2038", Id, _provider, "session"),
                    $"Target '{Id}' ({_provider}): the provider dropped the upload session; the upload starts over.",
                    isTransient: true);
            }

            if (result.Done)
            {
                return result;
            }

            if (result.NextOffset < 0 || result.NextOffset > length)
            {
                throw new TargetException(
                    new LocalizedMessage("TGT-2037", Id, _provider, "range"),
                    $"Target '{Id}' ({_provider}): the session reported offset {result.NextOffset} of {length}.",
                    isTransient: true);
            }

            // A session that takes nothing in counts against the same budget as a failure.
            if (!ask && result.NextOffset <= offset && ++resumes > MaxResumeAttempts)
            {
                throw new TargetException(
                    new LocalizedMessage("TGT-2038", Id, _provider, "range"),
                    $"Target '{Id}' ({_provider}): the upload session made no progress at offset {offset}.",
                    isTransient: true);
            }

            ask = false;
            offset = result.NextOffset;
        }
    }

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
