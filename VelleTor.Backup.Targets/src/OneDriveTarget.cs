/*
 * Stores backup files in a Microsoft Graph drive, under the app folder, the drive root or an item
 * given by id. ItemUrl builds every item address from that base plus the folder segments.
 * ListAsync pages through the children, and DeleteAsync and TryOpenReadAsync each act on a single
 * item. An upload first makes sure the folder path exists, once per instance under a semaphore,
 * then opens an upload session and hands chunk sending and progress queries to the base class's
 * RunChunksAsync. A session that does not complete is cancelled in a finally block, and a finished
 * file whose size does not match is deleted.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>The Microsoft 365 files of one account.</summary>
/// <remarks>
/// <para>
/// <c>Files.ReadWrite.AppFolder</c> (the default) keeps the upload out of the user’s
/// normal view (<c>special/approot</c>); <c>fullDrive=true</c> is the general drive
/// (<c>root</c>), and a location that names a folder id points at the item itself once.
/// </para>
/// <para>
/// A session that is given up is cancelled explicitly; the server drops an abandoned one after
/// a while on its own.
/// </para>
/// </remarks>
public sealed class OneDriveTarget : DriveTargetBase
{
    /// <summary>
    /// Base of every Graph URL; ListAsync also checks each next-page link against this host.
    /// </summary>
    internal const string Api = "https://graph.microsoft.com/v1.0";

    // upload fragments must be multiples of 320 KiB; the goal value is clamped onto a whole
    // number of them
    internal const int ChunkGranularity = 320 * 1024;
    /// <summary>
    /// RoundChunk rounds the requested size down to a multiple of ChunkGranularity and then clamps
    /// it between ChunkGranularity and MaxChunkSize.
    /// </summary>
    internal const int DefaultChunkSize = 10 * 1024 * 1024;
    private const int MaxChunkSize = 60 * 1024 * 1024;

    private const string ProviderName = "OneDrive";

    /// <summary>
    /// Absolute URL of the base item: the item given by id, the drive root or the app folder.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Folder path below _root. It is empty when the folder is given by id, so file names are
    /// placed directly under that item.
    /// </summary>
    private readonly IReadOnlyList<string> _segments;
    private readonly bool _byId;
    private readonly SemaphoreSlim _folderGate = new(1, 1);
    /// <summary>
    /// Becomes true once EnsureFolderAsync has created or found every segment. It starts true for a
    /// folder given by id, because then there is nothing to create.
    /// </summary>
    private bool _folderReady;

    internal OneDriveTarget(
        string id,
        string location,
        IReadOnlyList<string> folderSegments,
        string? folderId,
        bool fullDrive,
        DriveHttp http,
        TimeProvider time,
        int? chunkSize = null)
        : base(id, TargetType.OneDrive, location, ProviderName, http, time, RoundChunk(chunkSize))
    {
        // A blank or whitespace folderId counts as absent, and fullDrive then chooses between the
        // root and the app folder; a given id is trimmed and escaped as a single path part.
        _byId = !string.IsNullOrWhiteSpace(folderId);
        _root = _byId
            ? Api + "/me/drive/items/" + Uri.EscapeDataString(folderId!.Trim())
            : fullDrive ? Api + "/me/drive/root" : Api + "/me/drive/special/approot";
        _segments = _byId ? [] : folderSegments;
        _folderReady = _byId;
    }

    internal static int RoundChunk(int? requested)
    {
        long value = requested ?? DefaultChunkSize;
        // The long division truncates first, and the clamp then sets the bounds. A request of
        // 1,000,000 gives 1,000,000 / 327,680 = 3, so 983,040; a request of 100 gives 0 and is
        // raised to 327,680; null uses the 10 MiB default, which is exactly 32 granules.
        return (int)Math.Clamp(value / ChunkGranularity * ChunkGranularity, ChunkGranularity, MaxChunkSize);
    }

    internal string ItemUrl(string? name, string suffix)
    {
        // Each part is escaped on its own, so a slash inside a name cannot add a path level. For
        // example, segments [Backups], name x.zip and suffix /content give
        // _root:/Backups/x.zip:/content.
        IReadOnlyList<string> path = name is null ? _segments : [.. _segments, name];
        if (path.Count != 0)
        {
            return $"{_root}:/{string.Join('/', path.Select(Uri.EscapeDataString))}:{suffix}";
        }

        // With no segments and no name, the suffix is added straight onto _root, for example
        // _root/children for a folder given by id.
        return _root + suffix;
    }

    // --- listing and housekeeping -------------------------------------------

    public override async Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken cancellationToken)
    {
        var result = new List<RemoteFile>();
        // Asks only for name, size, modified time and the file facet, at most 200 entries per
        // page.
        Uri? next = new(ItemUrl(null, "/children") + "?$select=name,size,lastModifiedDateTime,file&$top=200");
        while (next is not null)
        {
            // The request factory captures current instead of next, because next is reassigned
            // before the loop ends.
            var current = next;
            using var response = await Http.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Get, current), authorize: true,
                cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return result;          // a folder that does not exist yet holds nothing
            }

            await Http.EnsureSuccessAsync(response, Location, cancellationToken).ConfigureAwait(false);
            // A body that is not valid JSON raises the transient Unreadable error instead of
            // returning a partial list.
            using var document = TryParse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))
                ?? throw Unreadable();
            var root = document.RootElement;
            if (root.TryGetProperty("value", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    if (!item.TryGetProperty("file", out _))
                    {
                        continue;               // a folder inside the location is not a backup file
                    }

                    // Entries with a missing or empty name are skipped, and a missing modified
                    // time becomes DateTimeOffset.MinValue.
                    if (item.TryGetProperty("name", out var name) && name.GetString() is { Length: > 0 } value)
                    {
                        result.Add(new RemoteFile(value, ParseSize(item), ParseTime(item, "lastModifiedDateTime", DateTimeOffset.MinValue)));
                    }
                }
            }

            // Cleared first, so that a page without an acceptable nextLink ends the loop.
            next = null;
            if (root.TryGetProperty("@odata.nextLink", out var link)
                && link.GetString() is { Length: > 0 } target
                && Uri.TryCreate(target, UriKind.Absolute, out var uri)
                && string.Equals(uri.Host, new Uri(Api).Host, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            {
                next = uri;     // only a next page the API itself named, and only on itself
            }
        }

        return result;
    }

    public override async Task DeleteAsync(string remoteName, CancellationToken cancellationToken)
    {
        TargetFiles.ValidateRemoteName(remoteName);
        using var response = await Http.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, ItemUrl(remoteName, string.Empty)),
            authorize: true, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        // A file that is already gone counts as deleted, so a repeated delete or a clean-up delete
        // does not fail.
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            await Http.EnsureSuccessAsync(response, remoteName, cancellationToken).ConfigureAwait(false);
        }
    }

    // --- reading ---------------------------------------------------------

    internal override async Task<Stream?> TryOpenReadAsync(string remoteName, CancellationToken cancellationToken)
    {
        var response = await Http.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, ItemUrl(remoteName, "/content")),
            authorize: true, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            response.Dispose();
            // On 404 the response is disposed here, and null tells the caller that the file is
            // absent.
            return null;
        }

        await Http.EnsureSuccessAsync(response, remoteName, cancellationToken).ConfigureAwait(false);
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return new ResponseStream(response, stream);
    }

    // --- uploads ----------------------------------------------------------

    internal override async Task<RemoteFile> UploadStreamAsync(Stream source, long length, string remoteName, CancellationToken cancellationToken)
    {
        // The folders must exist before the session is opened, because the session is created at
        // the item path inside them.
        await EnsureFolderAsync(cancellationToken).ConfigureAwait(false);
        var session = await StartSessionAsync(remoteName, cancellationToken).ConfigureAwait(false);
        // completed is set only after the size check. Any exception, including the size mismatch,
        // therefore leads to the session being cancelled in finally.
        var completed = false;
        try
        {
            var done = await RunChunksAsync(
                source,
                length,
                (offset, data, ct) => SendChunkAsync(session, offset, data, length, remoteName, ct),
                ct => QueryAsync(session, remoteName, ct),
                cancellationToken).ConfigureAwait(false);
            if (done.Size != length)
            {
                // The file that was just written has the wrong size, so it is removed before the
                // error is thrown; a failure to remove it is ignored.
                await TryDeleteAsync(remoteName).ConfigureAwait(false);
                throw SizeMismatch(remoteName, done.Size, length);
            }

            completed = true;
            return new RemoteFile(remoteName, done.Size, done.ModifiedUtc);
        }
        finally
        {
            if (!completed)
            {
                await TryCancelSessionAsync(session).ConfigureAwait(false);
            }
        }
    }

    private async Task<Uri> StartSessionAsync(string name, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["item"] = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = "replace", ["name"] = name },
        });
        using var response = await Http.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, ItemUrl(name, "/createUploadSession"))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            }, authorize: true, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        await Http.EnsureSuccessAsync(response, name, cancellationToken).ConfigureAwait(false);
        using var document = TryParse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))
            ?? throw Unreadable();
        // The upload URL must be an absolute https address, otherwise a permanent error is raised.
        if (!document.RootElement.TryGetProperty("uploadUrl", out var url) || !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var upload)
            || !string.Equals(upload.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            throw new TargetException(
                new LocalizedMessage("TGT-2037", [Id, ProviderName, "session"]),
                $"Target '{Id}' ({ProviderName}): the upload session answer carried no https uploadUrl.", isTransient: false);
        }

        return upload;
    }

    private async Task<ChunkResult> SendChunkAsync(Uri session, long offset, ReadOnlyMemory<byte> data, long total, string name, CancellationToken cancellationToken)
    {
        // Every request to the session URL (chunk, query and cancel) is sent with authorize set to
        // false.
        using var response = await Http.SendAsync(
            () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ReadOnlyMemoryContent(data) };
                // A zero-length upload sends a range with only the total length. Otherwise the
                // header names inclusive bytes: offset 327,680 with 327,680 bytes of a 1,000,000
                // total gives bytes 327680-655359/1000000.
                request.Content.Headers.ContentRange = total == 0
                    ? new ContentRangeHeaderValue(0)
                    : new ContentRangeHeaderValue(offset, offset + data.Length - 1, total);
                return request;
            }, authorize: false, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        return await ReadChunkResultAsync(response, name, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A GET on the session URL reports how far the upload has got. RunChunksAsync uses this as its
    /// query callback to learn where to continue.
    /// </summary>
    private async Task<ChunkResult> QueryAsync(Uri session, string name, CancellationToken cancellationToken)
    {
        using var response = await Http.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, session),
            authorize: false, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        return await ReadChunkResultAsync(response, name, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// <c>202</c> reports how far the upload has got; the final chunk answers <c>201</c>/<c>200</c>
    /// with the created driveItem.
    /// </summary>
    private async Task<ChunkResult> ReadChunkResultAsync(HttpResponseMessage response, string name, CancellationToken cancellationToken)
    {
        var status = (int)response.StatusCode;
        if (status is 404 or 410)
        {
            // A 404 or 410 means the session itself is gone, which is reported with
            // UploadSessionLostException instead of a TargetException.
            throw new UploadSessionLostException();
        }

        if (status == 416)
        {
            // A 416 means the server expects a different range. It is raised as transient, and its
            // detail says that the caller asks where to continue.
            throw new TargetException(new LocalizedMessage("TGT-2038", [Id, ProviderName, "416"]), $"Target '{Id}' ({ProviderName}): the server expects another range; asking where to continue.", isTransient: true);
        }

        if (status is (200 or 201 or 202))
        {
            using var document = TryParse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) ?? throw new TargetException(new LocalizedMessage("TGT-2037", [Id, ProviderName, "body"]), $"Target '{Id}' ({ProviderName}): an upload answer was not valid JSON.", isTransient: true);
            var root = document.RootElement;
            // A 200 counts as progress only when it has nextExpectedRanges and no item id. Any
            // other 200 and every 201 describe the finished item.
            if (status == 202 || (status == 200 && root.TryGetProperty("nextExpectedRanges", out _) && !root.TryGetProperty("id", out _)))
            {
                if (root.TryGetProperty("nextExpectedRanges", out var ranges) && ranges.ValueKind == JsonValueKind.Array && ranges.GetArrayLength() > 0)
                {
                    var first = ranges[0].GetString();
                    var dash = first?.IndexOf('-', StringComparison.Ordinal) ?? -1;
                    // Only the start of the first range is used, so both 327680-655359 and an open
                    // 327680- give 327680. NumberStyles.None rejects signs and spaces, so a
                    // malformed start falls through to the transient error below.
                    if (first is not null && long.TryParse(dash < 0 ? first : first[..dash], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var next))
                    {
                        return new ChunkResult(Done: false, NextOffset: next, Size: 0, ModifiedUtc: default);
                    }
                }

                throw new TargetException(new LocalizedMessage("TGT-2037", [Id, ProviderName, "range"]), $"Target '{Id}' ({ProviderName}): the upload session answer had no usable nextExpectedRanges.", isTransient: true);
            }

            // The caller checks the finished size against the expected length; a missing modified
            // time falls back to the current time from Time.
            return new ChunkResult(true, 0, ParseSize(root), ParseTime(root, "lastModifiedDateTime", Time.GetUtcNow()));
        }

        // Statuses other than 200 to 202, 404, 410 and 416 first go through EnsureSuccessAsync; a
        // success status that passes it still ends in a permanent error.
        await Http.EnsureSuccessAsync(response, name, cancellationToken).ConfigureAwait(false);
        throw new TargetException(new LocalizedMessage("TGT-2037", [Id, ProviderName, status.ToString(System.Globalization.CultureInfo.InvariantCulture)]), $"Target '{Id}' ({ProviderName}): unexpected HTTP {status} for an upload chunk.", isTransient: false);
    }

    private async Task TryCancelSessionAsync(Uri session)
    {
        try
        {
            // CancellationToken.None lets the cancel be sent even when the upload stopped because
            // of cancellation; only a TargetException is swallowed.
            using var response = await Http.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Delete, session), authorize: false, CancellationToken.None,
                HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        }
        catch (TargetException)
        {
            // best-effort tidy-up; the server forgets an abandoned session on its own
        }
    }

    // --- helpers ------------------------------------------------------------

    private async Task TryDeleteAsync(string name)
    {
        try
        {
            // CancellationToken.None lets the delete run even after the caller's token was
            // cancelled; only a TargetException is swallowed.
            await DeleteAsync(name, CancellationToken.None).ConfigureAwait(false);
        }
        catch (TargetException)
        {
            // best-effort tidy-up after a failed upload
        }
    }

    private async Task EnsureFolderAsync(CancellationToken cancellationToken)
    {
        // Once the folders are ready, this unlocked check skips the semaphore entirely.
        if (_folderReady)
        {
            return;
        }

        await _folderGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate, so that a caller who waited for the gate does not
            // create the folders a second time.
            if (_folderReady)
            {
                return;
            }

            // a drive item has to be created one at a time; "already exists" (409) is a green path
            for (var i = 0; i < _segments.Count; i++)
            {
                // Each segment is created under the path of the segments before it. For [a, b],
                // the first POST goes to _root/children and the second to _root:/a:/children.
                var parent = i == 0 ? _root + "/children" : _root + ":/" + string.Join('/', _segments.Take(i).Select(Uri.EscapeDataString)) + ":/children";
                var body = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["name"] = _segments[i], ["folder"] = new Dictionary<string, object>(), ["@microsoft.graph.conflictBehavior"] = "fail",
                });
                using var response = await Http.SendAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, parent) { Content = new StringContent(body, Encoding.UTF8, "application/json") },
                    authorize: true, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
                // Any failure other than 409 throws before _folderReady is set, so the next upload
                // walks all the segments again.
                if (response.StatusCode != HttpStatusCode.Conflict)
                {
                    await Http.EnsureSuccessAsync(response, _segments[i], cancellationToken).ConfigureAwait(false);
                }
            }

            _folderReady = true;
        }
        finally
        {
            _folderGate.Release();
        }
    }

    private TargetException Unreadable()
    {
        return new TargetException(
            new LocalizedMessage("TGT-2037", [Id, ProviderName, "body"]),
            $"Target '{Id}' ({ProviderName}): an answer was not valid JSON.", isTransient: true);
    }

    public override ValueTask DisposeAsync()
    {
        // The gate is disposed before the base class is disposed.
        _folderGate.Dispose();
        return base.DisposeAsync();
    }
}
