/*
 * Stores backup files in a Google Drive folder found by walking a path of folder names down from
 * "root", creating missing folders and caching the final folder id for the target's lifetime.
 * Listing, lookup and deletion share one paged Drive v3 files query, limited to the folder's
 * non-trashed, non-folder children and sorted newest first. An upload picks the newest same-named
 * file, opens a resumable session (POST for a new file, PATCH over an existing id), then passes
 * chunk-sending and progress-query delegates to RunChunksAsync. ReadChunkResultAsync turns each
 * session answer into progress, a finished file or a lost-session exception.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>
/// Google Drive target writing into a configured folder path in "My Drive",
/// creating missing folders on the way.
/// </summary>
/// <remarks>
/// <para>Name == remote file name; finding a file is a by-name query with <c>parents</c> + <c>trashed=false</c>.</para>
/// <para>Upload is a resumable session (<c>uploadType=resumable</c>) whose https URI comes from the
/// <c>Location</c> header of the session answer. Chunks are 256 KB multiples per the spec; a <c>404</c>/<c>410</c>
/// on the session URI surfaces as <see cref="UploadSessionLostException"/> so the upload is restarted.</para>
/// </remarks>
public sealed class GoogleDriveTarget : DriveTargetBase
{
    internal const string Api = "https://www.googleapis.com/drive/v3";

    internal const string UploadApi = "https://www.googleapis.com/upload/drive/v3";

    internal const string FolderMime = "application/vnd.google-apps.folder";

    // 256 KiB is Google's mandated chunk granularity; every non-final chunk is a multiple of it.
    internal const int ChunkGranularity = 256 * 1024;

    /// <summary>
    /// 8 MiB is exactly 32 granules, so the default passes RoundChunk unchanged.
    /// </summary>
    internal const int DefaultChunkSize = 8 * 1024 * 1024;

    const string ProviderName = "Google Drive";

    const string FileFields = "id,name,size,modifiedTime";

    /// <summary>
    /// Folder names walked in order from "root"; an empty list leaves the target in the root of My
    /// Drive itself.
    /// </summary>
    readonly IReadOnlyList<string> _segments;
    /// <summary>
    /// Serializes folder resolution so concurrent first calls do not both create the same missing
    /// folders.
    /// </summary>
    readonly SemaphoreSlim _folderGate = new(1, 1);

    // Null until resolved; written only under _folderGate.
    string _folderId;

    internal GoogleDriveTarget(
        string id,
        string location,
        IReadOnlyList<string> folderSegments,
        string folderId,
        DriveHttp http,
        TimeProvider time,
        int? chunkSize = null)
        : base(id, TargetType.GoogleDrive, location, ProviderName, http, time, RoundChunk(chunkSize))
    {
        _segments = folderSegments;
        // A blank id counts as unresolved, so the path is walked on first use; a supplied id skips
        // the walk entirely.
        _folderId = string.IsNullOrWhiteSpace(folderId) ? null : folderId.Trim();
    }

    /// <summary>
    /// Rounds down to a whole number of granules with a floor of one: 1,000,000 gives 1,000,000 /
    /// 262,144 = 3, so 786,432; 100,000 gives 0, lifted to 262,144; null gives the 8 MiB default.
    /// </summary>
    internal static int RoundChunk(int? requested) => Math.Max(ChunkGranularity, (requested ?? DefaultChunkSize) / ChunkGranularity * ChunkGranularity);

    /// <summary>
    /// Backslashes are doubled before apostrophes are escaped, so the backslash added for a quote
    /// is not doubled again: O'Neil becomes 'O\'Neil'.
    /// </summary>
    internal static string QuoteQuery(string value) => "'" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal) + "\'";

    public override async Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken cancellationToken)
    {
        var folder = await FolderIdAsync(cancellationToken).ConfigureAwait(false);

        // The newest-first order matters: the grouping that follows keeps the first entry per
        // name.
        var files = await QueryAsync(QuoteQuery(folder) + " in parents and trashed=false and mimeType!=" + QuoteQuery(FolderMime), "modifiedTime desc", cancellationToken).ConfigureAwait(false);

        // Names do not have to be unique in Drive; the newest wins (the query already sorts by it).
        return [.. files.GroupBy(f => f.Name, StringComparer.Ordinal).Select(g => g.First().File)];
    }

    public override async Task DeleteAsync(string remoteName, CancellationToken cancellationToken)
    {
        // The name is checked before any network call.
        TargetFiles.ValidateRemoteName(remoteName);

        // Every same-named file in the folder is deleted, not only the newest.
        var files = await FindAsync(remoteName, cancellationToken).ConfigureAwait(false);

        foreach (var file in files)
        {
            // The request is built inside a delegate, so SendAsync gets a fresh message each time
            // it invokes it.
            using var response = await Http.SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, Api + "/files/" + Uri.EscapeDataString(file.Id)), authorize: true, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

            // 404 means the file is already gone — the desired end state.
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                await Http.EnsureSuccessAsync(response, remoteName, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    internal override async Task<Stream> TryOpenReadAsync(string remoteName, CancellationToken cancellationToken)
    {
        var files = await FindAsync(remoteName, cancellationToken).ConfigureAwait(false);

        // The query sorts by modifiedTime descending, so this is the newest file of that name.
        var file = files.FirstOrDefault();

        if (file is null)
        {
            return null;
        }

        // Headers only — the body stream outlives this call.
        var response = await Http.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Api + "/files/" + Uri.EscapeDataString(file.Id) + "?alt=media"), authorize: true, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

        // The file can vanish between lookup and download; that is reported as absent, like a
        // missing name.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // The response is not handed on here, so it must be released now.
            response.Dispose();

            return null;
        }

        await Http.EnsureSuccessAsync(response, remoteName, cancellationToken).ConfigureAwait(false);

        // The response is not disposed here because its body is read after this method returns; it
        // travels with the stream.
        return new ResponseStream(response, await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
    }

    internal override async Task<RemoteFile> UploadStreamAsync(Stream source, long length, string remoteName, CancellationToken cancellationToken)
    {
        var folder = await FolderIdAsync(cancellationToken).ConfigureAwait(false);
        // Only the newest same-named file is overwritten; older duplicates stay as they are.
        var existing = (await FindAsync(remoteName, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        var session = await StartSessionAsync(folder, existing?.Id, remoteName, length, cancellationToken).ConfigureAwait(false);
        // Chunking, retries and resume decisions belong to RunChunksAsync; this target supplies
        // only how to send one chunk and how to ask for committed progress.
        var done = await RunChunksAsync(
            source,
            length,
            (offset, data, ct) => SendChunkAsync(session, offset, data, length, remoteName, ct),
            ct => QueryAsync(session, length, remoteName, ct),
            cancellationToken).ConfigureAwait(false);

        // The size Drive reports for the finished file must equal the announced length; otherwise
        // the file is removed by name, best effort, before the error is thrown.
        if (done.Size != length)
        {
            await TryDeleteNewAsync(remoteName).ConfigureAwait(false);
            throw SizeMismatch(remoteName, done.Size, length);
        }

        return new RemoteFile(remoteName, done.Size, done.ModifiedUtc);
    }

    async Task<Uri> StartSessionAsync(string folder, string existingId, string name, long length, CancellationToken cancellationToken)
    {
        // The fields parameter makes the final chunk's answer carry id, name, size and
        // modifiedTime, which ReadChunkResultAsync parses.
        var url = existingId is null
            ? UploadApi + "/files?uploadType=resumable&fields=" + FileFields
            : $"{UploadApi}/files/{Uri.EscapeDataString(existingId)}?uploadType=resumable&fields={FileFields}";

        // A new file needs its name and parent folder; a PATCH sends empty metadata.
        var metadata = existingId is null
            ? JsonSerializer.Serialize(new Dictionary<string, object> { ["name"] = name, ["parents"] = new[] { folder } })
            : "{}"; // Re-uploading over an existing file keeps its parents.

        using var response = await Http.SendAsync(() =>
        {
            // POST creates a new file; PATCH re-uploads over the existing one.
            var request = new HttpRequestMessage(existingId is null ? HttpMethod.Post : HttpMethod.Patch, url)
            {
                Content = new StringContent(metadata, Encoding.UTF8, "application/json")
            };

            request.Headers.TryAddWithoutValidation("X-Upload-Content-Type", "application/octet-stream");
            // The announced total lets Drive detect the final chunk and fix the file's size for
            // the session.
            request.Headers.TryAddWithoutValidation("X-Upload-Content-Length", length.ToString(CultureInfo.InvariantCulture));

            return request;
        }, authorize: true, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

        // A failed session start raises here, before the Location header is read.
        await Http.EnsureSuccessAsync(response, name, cancellationToken).ConfigureAwait(false);

        var location = response.Headers.Location;

        // https is mandatory for the session URI.
        if (location is null || !location.IsAbsoluteUri || !string.Equals(location.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            throw new TargetException(new LocalizedMessage("TGT-2037", Id, ProviderName, "session"), $"Target '{Id}' (Google Drive): the upload session answer carried no https location.");
        }

        // This URI alone addresses the session for all later chunk and query calls.
        return location;
    }

    async Task<ChunkResult> SendChunkAsync(Uri session, long offset, ReadOnlyMemory<byte> data, long total, string name, CancellationToken cancellationToken)
    {
        // No bearer token: the session URI itself authorizes the upload.
        using var response = await Http.SendAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ReadOnlyMemoryContent(data) };

            // Empty body → bytes */0 (query form); that also carries the whole of an empty backup.
            request.Content.Headers.ContentRange = total == 0
                ? new System.Net.Http.Headers.ContentRangeHeaderValue(0)
                : new System.Net.Http.Headers.ContentRangeHeaderValue(offset, offset + data.Length - 1, total);

            return request;
        }, authorize: false, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

        return await ReadChunkResultAsync(response, name, cancellationToken).ConfigureAwait(false);
    }

    async Task<ChunkResult> QueryAsync(Uri session, long total, string name, CancellationToken cancellationToken)
    {
        using var response = await Http.SendAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ByteArrayContent([]) };

            // The only way to learn committed progress; the 308 Range header carries it.
            request.Content.Headers.TryAddWithoutValidation("Content-Range", "bytes */" + total.ToString(CultureInfo.InvariantCulture));

            return request;
        }, authorize: false, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

        return await ReadChunkResultAsync(response, name, cancellationToken).ConfigureAwait(false);
    }

    async Task<ChunkResult> ReadChunkResultAsync(HttpResponseMessage response, string name, CancellationToken cancellationToken)
    {
        // Both chunk uploads and progress queries share this interpretation of the session's
        // answer.
        var status = (int)response.StatusCode;

        // "Resume Incomplete" — committed progress lives in the Range header ("bytes=0-N").
        if (status == 308)
        {
            // No Range header on a 308 means the server holds no bytes yet, so progress is 0.
            long committed = 0;

            if (response.Headers.TryGetValues("Range", out var ranges) && ranges.FirstOrDefault() is { } range)
            {
                // For "bytes=0-524287" the text after the last dash is 524287, giving 524,288
                // committed bytes.
                var dash = range.LastIndexOf('-');

                // NumberStyles.None rejects signs, spaces and separators; an unparseable header is
                // marked transient so it can be retried.
                if (dash < 0 || !long.TryParse(range.AsSpan(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var lastByte))
                {
                    throw new TargetException(new LocalizedMessage("TGT-2037", Id, ProviderName, "range"), $"Target '{Id}' (Google Drive): unreadable Range header.", isTransient: true);
                }

                committed = lastByte + 1;
            }

            return new ChunkResult(false, committed, 0, default);
        }

        if (status is 200 or 201)
        {
            // A finished upload with an unreadable body is also marked transient.
            using var document = TryParse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) ?? throw new TargetException(new LocalizedMessage("TGT-2037", Id, ProviderName, "body"), $"Target '{Id}' (Google Drive): the upload finished but the answer was not readable.", isTransient: true);

            // Progress is 0 for a finished result; the size and time come from the file resource
            // in the body.
            return new ChunkResult(true, 0, ParseSize(document.RootElement), ParseTime(document.RootElement, "modifiedTime", Time.GetUtcNow()));
        }

        // The session URI expired or was superseded — the caller restarts the upload.
        if (status is 404 or 410)
        {
            // Thrown without inspecting the body; the caller starts a new upload.
            throw new UploadSessionLostException();
        }

        // Every other code is a real failure.
        await Http.EnsureSuccessAsync(response, name, cancellationToken).ConfigureAwait(false);

        // A success status other than the ones handled above is not a valid chunk answer.
        throw new TargetException(new LocalizedMessage("TGT-2037", Id, ProviderName, status.ToString(CultureInfo.InvariantCulture)), $"Target '{Id}' (Google Drive): unexpected HTTP {status} for an upload chunk.");
    }

    /// <summary>
    /// Cleanup ignores the caller's token so it is not cut short; only TargetException is
    /// swallowed, anything else still propagates.
    /// </summary>
    async Task TryDeleteNewAsync(string name)
    {
        try
        {
            await DeleteAsync(name, CancellationToken.None).ConfigureAwait(false);
        }
        catch (TargetException)
        {
            // Best effort; the size mismatch is reported either way.
        }
    }

    Task<List<DriveFile>> FindAsync(string name, CancellationToken cancellationToken) => FindCoreAsync(name, cancellationToken);

    async Task<List<DriveFile>> FindCoreAsync(string name, CancellationToken cancellationToken)
    {
        var folder = await FolderIdAsync(cancellationToken).ConfigureAwait(false);

        // Same filter as listing, plus an exact name match; results are newest first.
        return await QueryAsync($"name={QuoteQuery(name)} and {QuoteQuery(folder)} in parents and trashed=false and mimeType!={QuoteQuery(FolderMime)}", "modifiedTime desc", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows nextPageToken until exhausted, collecting every page (up to 1000 entries each) into
    /// one list.
    /// </summary>
    async Task<List<DriveFile>> QueryAsync(string q, string orderBy, CancellationToken cancellationToken)
    {
        var result = new List<DriveFile>();
        string pageToken = null;

        do
        {
            // spaces=drive limits the search to My Drive; fields trims each entry to what
            // DriveFile needs.
            var url = Api + "/files?q=" + Uri.EscapeDataString(q) + "&orderBy=" + Uri.EscapeDataString(orderBy) + "&pageSize=1000&spaces=drive"
                    + "&fields=" + Uri.EscapeDataString("nextPageToken,files(id,name,size,modifiedTime)")
                    + (pageToken is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));

            using var response = await Http.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), authorize: true, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

            // Query failures are reported against the target's location rather than a file name.
            await Http.EnsureSuccessAsync(response, Location, cancellationToken).ConfigureAwait(false);

            using var document = TryParse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) ?? throw Unreadable();
            var root = document.RootElement;

            if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in files.EnumerateArray())
                {
                    // An entry needs a non-empty id and a name, though the name may be empty.
                    if (!item.TryGetProperty("id", out var idElement) || idElement.GetString() is not { Length: > 0 } id || !item.TryGetProperty("name", out var nameElement) || nameElement.GetString() is not { } entryName)
                    {
                        continue;
                    }

                    // Entries without id or name are skipped; size/time are optional.
                    result.Add(new DriveFile(id, entryName, new RemoteFile(entryName, ParseSize(item), ParseTime(item, "modifiedTime", DateTimeOffset.MinValue))));
                }
            }

            // A missing or empty token ends paging.
            pageToken = root.TryGetProperty("nextPageToken", out var nextElement) && nextElement.ValueKind == JsonValueKind.String ? nextElement.GetString() : null;
        }
        while (!string.IsNullOrEmpty(pageToken));

        return result;
    }

    TargetException Unreadable() => new(new LocalizedMessage("TGT-2037", Id, ProviderName, "body"), $"Target '{Id}' (Google Drive): an answer was not valid JSON.", isTransient: true);

    /// <summary>
    /// Double-checked: the unlocked read serves the common cached case, and the re-check under the
    /// gate stops a waiter from walking the path again.
    /// </summary>
    async Task<string> FolderIdAsync(CancellationToken cancellationToken)
    {
        if (_folderId is { } cached)
        {
            return cached;
        }

        await _folderGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if (_folderId is { } resolved)
            {
                return resolved;
            }

            // "root" is Drive's alias for the top of My Drive.
            var current = "root";

            foreach(var segment in _segments)
            {
                current = await FindOrCreateFolderAsync(current, segment, cancellationToken).ConfigureAwait(false);
            }

            // Cached only after the whole walk succeeds; a failure part-way caches nothing, and
            // the next call starts again from root, finding folders already created instead of
            // duplicating them.
            _folderId = current;

            return current;
        }
        finally
        {
            _folderGate.Release();
        }
    }

    async Task<string> FindOrCreateFolderAsync(string parent, string name, CancellationToken cancellationToken)
    {
        // Ordering by createdTime makes the oldest of several same-named folders the one reused,
        // so repeated resolutions pick the same folder.
        var found = await QueryAsync(
            $"mimeType={QuoteQuery(FolderMime)} and name={QuoteQuery(name)} and {QuoteQuery(parent)} in parents and trashed=false",
            "createdTime",
            cancellationToken).ConfigureAwait(false);

        if (found.Count > 0)
        {
            return found[0].Id;
        }

        // Only reached when no matching folder exists under this parent.
        var body = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["name"] = name,
            ["mimeType"] = FolderMime,
            ["parents"] = new[] { parent }
        });

        using var response = await Http.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, Api + "/files?fields=id") { Content = new StringContent(body, Encoding.UTF8, "application/json") },
            authorize: true,
            cancellationToken,
            HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

        await Http.EnsureSuccessAsync(response, name, cancellationToken).ConfigureAwait(false);

        using var document = TryParse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) ?? throw Unreadable();

        // A success answer without a non-empty id cannot continue the walk and is treated as
        // unreadable.
        if (document.RootElement.TryGetProperty("id", out var idElement) && idElement.GetString() is { Length: > 0 } created)
        {
            return created;
        }

        throw Unreadable();
    }

    public override ValueTask DisposeAsync()
    {
        // Disposes the gate that serializes folder resolution, then lets the base release its own
        // resources.
        _folderGate.Dispose();

        return base.DisposeAsync();
    }

    /// <summary>
    /// Pairs the Drive id, needed for delete, download and PATCH, with the listing view of the
    /// file.
    /// </summary>
    sealed record DriveFile(string Id, string Name, RemoteFile File);
}
