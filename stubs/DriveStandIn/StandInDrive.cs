// Stand-in for Google Drive v3, Microsoft Graph/OneDrive and their token endpoints, for tests and local runs only:
// the files live in a folder, and the subset of the two APIs that VelleTor's drive targets call is answered.
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace DriveStandIn;

/// <summary>
/// Answers requests to the providers' own host names: the token endpoints (a refresh token equal to the one it was
/// started with, or a code from its sign-in page), the consent pages (which agree at once and redirect with a code),
/// Drive v3 (<c>www.googleapis.com</c>: files query/create/get media/delete, resumable uploads) and Graph
/// (<c>graph.microsoft.com</c>: root, special/approot or items/{id}, path addressing, children with paging, content,
/// delete, createUploadSession). Google's My Drive is <c>DATA/google</c>, OneDrive's root <c>DATA/onedrive</c> and its
/// app folder <c>DATA/onedrive/Apps/VelleTor</c>; an item id is its path under that root, base64url-encoded.
/// </summary>
public sealed partial class StandInDrive
{
    private const string GoogleFolderMime = "application/vnd.google-apps.folder";
    private readonly object _gate = new();
    private readonly string _refreshToken;
    private readonly HashSet<string> _accessTokens = new(StringComparer.Ordinal);
    private readonly HashSet<string> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    /// <summary>An upload in progress: the bytes so far are in <see cref="Partial"/>.</summary>
    private sealed class Session(string file, string partial, long total)
    {
        public string File { get; } = file;
        public string Partial { get; } = partial;
        public long Total { get; set; } = total;
        public int Chunks { get; set; }
    }

    public StandInDrive(string dataFolder, string refreshToken)
    {
        DataFolder = Path.GetFullPath(dataFolder);
        _refreshToken = refreshToken;
        foreach (var folder in new[] { "google", "onedrive", ".sessions" })
            Directory.CreateDirectory(Path.Combine(DataFolder, folder));
    }

    public string DataFolder { get; }

    /// <summary>The most entries one list page carries, whatever page size the client asks for.</summary>
    public int PageSize { get; set; } = 100;

    /// <summary>When set, the next upload session that has taken this many chunks is dropped (once).</summary>
    public int? DropSessionAfterChunks { get; set; }

    /// <summary>Upload chunks taken so far.</summary>
    public int Chunks { get; private set; }

    /// <summary>A handler that answers in-process, for <c>DriveTargetSettings.CreateHandler</c>.</summary>
    public HttpMessageHandler CreateHandler() => new Handler(this);

    private sealed class Handler(StandInDrive drive) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => drive.HandleAsync(request, cancellationToken);
    }

    /// <summary>Answers one request.</summary>
    public async Task<HttpResponseMessage> HandleAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        HttpResponseMessage response;
        lock (_gate)
        {
            try
            {
                response = Route(request, body);
            }
            catch (IOException)
            {
                response = Error(HttpStatusCode.InternalServerError, "internalError");
            }
        }

        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Route(HttpRequestMessage request, byte[] body)
    {
        var uri = request.RequestUri!;
        var query = HttpUtility.ParseQueryString(uri.Query);
        var method = request.Method.Method;
        var path = uri.AbsolutePath;
        switch (uri.Host.ToLowerInvariant())
        {
            case "oauth2.googleapis.com" when path == "/token" && method == "POST":
            case "login.microsoftonline.com" when path == "/common/oauth2/v2.0/token" && method == "POST":
                return Token(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
            case "accounts.google.com" when path == "/o/oauth2/v2/auth" && method == "GET":
            case "login.microsoftonline.com" when path == "/common/oauth2/v2.0/authorize" && method == "GET":
                return SignIn(query);
            case "www.googleapis.com" when query["upload_id"] is { } id && method == "PUT":
                return _sessions.TryGetValue(id, out var upload) ? Chunk(request, id, upload, body, google: true) : Error(HttpStatusCode.NotFound, "notFound");
            case "graph.microsoft.com" when path.StartsWith("/standin-upload/", StringComparison.Ordinal):
                return GraphSession(request, path["/standin-upload/".Length..], body);
        }

        if (!Authorized(request))
            return Error(HttpStatusCode.Unauthorized, "InvalidAuthenticationToken");
        return uri.Host.ToLowerInvariant() switch
        {
            "www.googleapis.com" => Google(request, method, path, query, body),
            "graph.microsoft.com" when path.StartsWith("/v1.0/me/drive/", StringComparison.Ordinal) => Graph(request, method, path["/v1.0/me/drive/".Length..], query, body),
            _ => Error(HttpStatusCode.NotFound, "notFound"),
        };
    }

    // --- sign-in and tokens ------------------------------------------------

    private HttpResponseMessage Token(System.Collections.Specialized.NameValueCollection form)
    {
        var granted = form["grant_type"] switch
        {
            "refresh_token" => form["refresh_token"] == _refreshToken,
            "authorization_code" => form["code"] is { } code && _codes.Remove(code),
            _ => false,
        };
        if (!granted)
            return Json(HttpStatusCode.BadRequest, new JsonObject { ["error"] = "invalid_grant" });

        var access = NewId();
        _accessTokens.Add(access);
        var answer = new JsonObject { ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = 3600 };
        if (form["grant_type"] == "authorization_code")
            answer["refresh_token"] = _refreshToken;
        return Json(HttpStatusCode.OK, answer);
    }

    /// <summary>The consent page agrees at once: back to the redirect address with a code and the state.</summary>
    private HttpResponseMessage SignIn(System.Collections.Specialized.NameValueCollection query)
    {
        if (query["redirect_uri"] is not { } redirect || !Uri.TryCreate(redirect, UriKind.Absolute, out var target) || !target.IsLoopback)
            return Error(HttpStatusCode.BadRequest, "invalid_request");
        var code = NewId();
        _codes.Add(code);
        var response = new HttpResponseMessage(HttpStatusCode.Found);
        response.Headers.Location = new Uri(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code
            + "&state=" + Uri.EscapeDataString(query["state"] ?? string.Empty));
        return response;
    }

    private bool Authorized(HttpRequestMessage request) =>
        request.Headers.Authorization is { Scheme: "Bearer", Parameter: { } token } && _accessTokens.Contains(token);

    // --- Google Drive v3 ---------------------------------------------------

    private HttpResponseMessage Google(HttpRequestMessage request, string method, string path, System.Collections.Specialized.NameValueCollection query, byte[] body)
    {
        var root = Path.Combine(DataFolder, "google");
        if (path == "/drive/v3/files" && method == "GET")
            return GoogleList(root, query["q"] ?? string.Empty, query);
        if (path == "/drive/v3/files" && method == "POST")
        {
            var metadata = JsonNode.Parse(body)!;
            if (GoogleChild(root, metadata) is not { } created)
                return Error(HttpStatusCode.NotFound, "notFound");
            if ((string?)metadata["mimeType"] == GoogleFolderMime)
                Directory.CreateDirectory(created);
            else
                File.WriteAllBytes(created, []);
            return Json(HttpStatusCode.OK, GoogleItem(root, created));
        }

        if (path.StartsWith("/drive/v3/files/", StringComparison.Ordinal))
        {
            var item = PathOf(root, Uri.UnescapeDataString(path["/drive/v3/files/".Length..]));
            if (method == "GET" && query["alt"] == "media" && File.Exists(item))
                return Content(item);
            if (method == "DELETE" && (File.Exists(item) || Directory.Exists(item) && item != root))
                return Delete(item);
            return Error(HttpStatusCode.NotFound, "notFound");
        }

        if (path.StartsWith("/upload/drive/v3/files", StringComparison.Ordinal) && query["uploadType"] == "resumable" && method is "POST" or "PATCH")
        {
            // POST names a new file by parent and name; PATCH /upload/drive/v3/files/{id} an existing one.
            var file = method == "POST"
                ? GoogleChild(root, JsonNode.Parse(body)!)
                : PathOf(root, Uri.UnescapeDataString(path.Split('/').ElementAtOrDefault(5) ?? string.Empty));
            if (file is null || method == "PATCH" && !File.Exists(file))
                return Error(HttpStatusCode.NotFound, "notFound");
            var total = request.Headers.TryGetValues("X-Upload-Content-Length", out var values)
                && long.TryParse(values.First(), NumberStyles.None, CultureInfo.InvariantCulture, out var length) ? length : -1;
            var id = Open(file, total);
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Headers.Location = new Uri(request.RequestUri!.GetLeftPart(UriPartial.Authority) + "/upload/drive/v3/files?uploadType=resumable&upload_id=" + id);
            return response;
        }

        return Error(HttpStatusCode.NotFound, "notFound");
    }

    [GeneratedRegex(@"\G\s*(?:'(?<parent>(?:[^'\\]|\\.)*)'\s+in\s+parents|(?<field>name|mimeType)\s*(?<op>!?=)\s*'(?<value>(?:[^'\\]|\\.)*)'|trashed\s*=\s*false)\s*(?:and\b|$)")]
    private static partial Regex QueryClause();

    /// <summary>Files of one parent, filtered by name and mime type, in name order; the page token is an index.</summary>
    private HttpResponseMessage GoogleList(string root, string q, System.Collections.Specialized.NameValueCollection query)
    {
        string? parent = null;
        var tests = new List<Func<string, bool>>();
        for (var at = 0; at < q.Length;)
        {
            var match = QueryClause().Match(q, at);
            if (!match.Success || match.Length == 0)
                return Error(HttpStatusCode.BadRequest, "invalidQuery");
            at = match.Index + match.Length;
            var value = Regex.Replace(match.Groups["value"].Success ? match.Groups["value"].Value : match.Groups["parent"].Value, @"\\(.)", "$1");
            if (match.Groups["parent"].Success)
                parent = value;
            else if (match.Groups["field"].Value == "name")
                tests.Add(entry => (match.Groups["op"].Value == "=") == (Path.GetFileName(entry) == value));
            else if (match.Groups["field"].Success)
                tests.Add(entry => (match.Groups["op"].Value == "=") == ((Directory.Exists(entry) ? GoogleFolderMime : "application/octet-stream") == value));
        }

        if (parent is null)
            return Error(HttpStatusCode.BadRequest, "invalidQuery");
        var folder = PathOf(root, parent);
        var entries = folder is not null && Directory.Exists(folder)
            ? Directory.EnumerateFileSystemEntries(folder).Where(e => tests.All(t => t(e))).Order(StringComparer.Ordinal).ToList()
            : [];
        var (start, count) = Page(query["pageToken"], query["pageSize"], entries.Count);
        var answer = new JsonObject { ["files"] = new JsonArray([.. entries.Skip(start).Take(count).Select(e => (JsonNode)GoogleItem(root, e))]) };
        if (start + count < entries.Count)
            answer["nextPageToken"] = (start + count).ToString(CultureInfo.InvariantCulture);
        return Json(HttpStatusCode.OK, answer);
    }

    /// <summary>The path of <c>{"name", "parents": [id]}</c>, when the parent is a folder.</summary>
    private static string? GoogleChild(string root, JsonNode metadata) =>
        PathOf(root, (string?)metadata["parents"]?[0] ?? "root") is { } parent && Directory.Exists(parent) && Safe((string?)metadata["name"])
            ? Path.Combine(parent, (string)metadata["name"]!)
            : null;

    private static JsonObject GoogleItem(string root, string path)
    {
        var item = new JsonObject
        {
            ["id"] = IdOf(root, path),
            ["name"] = Path.GetFileName(path),
            ["mimeType"] = Directory.Exists(path) ? GoogleFolderMime : "application/octet-stream",
            ["modifiedTime"] = Time(path),
        };
        if (File.Exists(path))
            item["size"] = new FileInfo(path).Length.ToString(CultureInfo.InvariantCulture);
        return item;
    }

    // --- Microsoft Graph / OneDrive ---------------------------------------

    /// <summary><paramref name="rest"/> is what follows <c>/v1.0/me/drive/</c>: a base item, then <c>:/a/b:</c> and a suffix.</summary>
    private HttpResponseMessage Graph(HttpRequestMessage request, string method, string rest, System.Collections.Specialized.NameValueCollection query, byte[] body)
    {
        var root = Path.Combine(DataFolder, "onedrive");
        string? item;
        if (rest.StartsWith("root", StringComparison.Ordinal))
            (item, rest) = (root, rest["root".Length..]);
        else if (rest.StartsWith("special/approot", StringComparison.Ordinal))
            (item, rest) = (Directory.CreateDirectory(Path.Combine(root, "Apps", "VelleTor")).FullName, rest["special/approot".Length..]);
        else if (rest.StartsWith("items/", StringComparison.Ordinal))
        {
            var end = rest.IndexOfAny([':', '/'], "items/".Length);
            end = end < 0 ? rest.Length : end;
            (item, rest) = (PathOf(root, Uri.UnescapeDataString(rest["items/".Length..end])), rest[end..]);
        }
        else
            return Error(HttpStatusCode.NotFound, "itemNotFound");

        if (item is not null && rest.StartsWith(":/", StringComparison.Ordinal))
        {
            var close = rest.IndexOf(':', 2);
            var segments = (close < 0 ? rest[2..] : rest[2..close]).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
            rest = close < 0 ? string.Empty : rest[(close + 1)..];
            item = segments.All(Safe) ? Path.Combine([item, .. segments]) : null;
        }

        if (item is null)
            return Error(HttpStatusCode.NotFound, "itemNotFound");
        switch (method, rest)
        {
            case ("GET", "/children") when Directory.Exists(item):
                var entries = Directory.EnumerateFileSystemEntries(item).Order(StringComparer.Ordinal).ToList();
                var (start, count) = Page(query["$skiptoken"], query["$top"], entries.Count);
                var answer = new JsonObject { ["value"] = new JsonArray([.. entries.Skip(start).Take(count).Select(e => (JsonNode)GraphItem(root, e))]) };
                if (start + count < entries.Count)
                    answer["@odata.nextLink"] = request.RequestUri!.GetLeftPart(UriPartial.Path) + "?$top=" + count + "&$skiptoken=" + (start + count);
                return Json(HttpStatusCode.OK, answer);
            case ("POST", "/children") when Directory.Exists(item):
                var folder = JsonNode.Parse(body)!;
                if (!Safe((string?)folder["name"]))
                    return Error(HttpStatusCode.BadRequest, "invalidRequest");
                var created = Path.Combine(item, (string)folder["name"]!);
                if (Path.Exists(created) && (string?)folder["@microsoft.graph.conflictBehavior"] == "fail")
                    return Error(HttpStatusCode.Conflict, "nameAlreadyExists");
                Directory.CreateDirectory(created);
                return Json(HttpStatusCode.Created, GraphItem(root, created));
            case ("GET", "/content") when File.Exists(item):
                return Content(item);
            case ("DELETE", "") when Path.Exists(item) && item != root:
                return Delete(item);
            case ("POST", "/createUploadSession") when Directory.Exists(Path.GetDirectoryName(item)):
                var id = Open(item, -1);
                return Json(HttpStatusCode.OK, new JsonObject
                {
                    ["uploadUrl"] = request.RequestUri!.GetLeftPart(UriPartial.Authority) + "/standin-upload/" + id,
                    ["expirationDateTime"] = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                });
            default:
                return Error(HttpStatusCode.NotFound, "itemNotFound");
        }
    }

    /// <summary>An upload URL: PUT a chunk, GET how far it got, DELETE to give it up.</summary>
    private HttpResponseMessage GraphSession(HttpRequestMessage request, string id, byte[] body)
    {
        if (!_sessions.TryGetValue(id, out var session))
            return Error(HttpStatusCode.NotFound, "itemNotFound");
        switch (request.Method.Method)
        {
            case "PUT":
                return Chunk(request, id, session, body, google: false);
            case "DELETE":
                Forget(id);
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            default:
                return Json(HttpStatusCode.OK, new JsonObject { ["nextExpectedRanges"] = new JsonArray(new FileInfo(session.Partial).Length + "-") });
        }
    }

    private static JsonObject GraphItem(string root, string path)
    {
        var item = new JsonObject
        {
            ["id"] = IdOf(root, path),
            ["name"] = Path.GetFileName(path),
            ["lastModifiedDateTime"] = Time(path),
        };
        if (File.Exists(path))
        {
            item["size"] = new FileInfo(path).Length;
            item["file"] = new JsonObject { ["mimeType"] = "application/octet-stream" };
        }
        else
        {
            item["size"] = 0;
            item["folder"] = new JsonObject { ["childCount"] = Directory.EnumerateFileSystemEntries(path).Count() };
        }

        return item;
    }

    // --- uploads -------------------------------------------------------------

    private string Open(string file, long total)
    {
        var id = NewId();
        var session = new Session(file, Path.Combine(DataFolder, ".sessions", id), total);
        File.WriteAllBytes(session.Partial, []);
        _sessions[id] = session;
        return id;
    }

    private void Forget(string id)
    {
        if (_sessions.Remove(id, out var session))
            File.Delete(session.Partial);
    }

    /// <summary>
    /// Takes the chunk a Content-Range names when it starts where the session stands (<c>bytes */N</c> only asks);
    /// answers Google's 308 + Range or Graph's 202 + nextExpectedRanges, and the item once all bytes are in.
    /// </summary>
    private HttpResponseMessage Chunk(HttpRequestMessage request, string id, Session session, byte[] body, bool google)
    {
        if (DropSessionAfterChunks is { } after && session.Chunks >= after)
        {
            DropSessionAfterChunks = null;
            Forget(id);
            return Error(HttpStatusCode.NotFound, google ? "notFound" : "itemNotFound");
        }

        var range = request.Content?.Headers.ContentRange;
        if (range?.Length is { } total)
            session.Total = total;
        var committed = new FileInfo(session.Partial).Length;
        if (range is { From: { } from, To: { } to })
        {
            if (from != committed || to - from + 1 != body.Length || to >= session.Total)
                return google ? Resume(committed) : Error(HttpStatusCode.RequestedRangeNotSatisfiable, "invalidRange");
            using (var partial = new FileStream(session.Partial, FileMode.Append))
                partial.Write(body);
            committed += body.Length;
            session.Chunks++;
            Chunks++;
        }

        if (session.Total >= 0 && committed == session.Total)
        {
            _sessions.Remove(id);
            File.Move(session.Partial, session.File, overwrite: true);
            var root = Path.Combine(DataFolder, google ? "google" : "onedrive");
            return google ? Json(HttpStatusCode.OK, GoogleItem(root, session.File)) : Json(HttpStatusCode.Created, GraphItem(root, session.File));
        }

        return google
            ? Resume(committed)
            : Json(HttpStatusCode.Accepted, new JsonObject { ["nextExpectedRanges"] = new JsonArray(committed + "-") });
    }

    private static HttpResponseMessage Resume(long committed)
    {
        var response = new HttpResponseMessage((HttpStatusCode)308);
        if (committed > 0)
            response.Headers.TryAddWithoutValidation("Range", "bytes=0-" + (committed - 1).ToString(CultureInfo.InvariantCulture));
        return response;
    }

    // --- helpers -------------------------------------------------------------

    /// <summary>Where a page starts and how many it holds: no more than asked, nor than <see cref="PageSize"/>.</summary>
    private (int Start, int Count) Page(string? token, string? size, int total)
    {
        var start = int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var at) ? Math.Min(at, total) : 0;
        var wanted = int.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out var asked) && asked > 0 ? asked : PageSize;
        return (start, Math.Min(Math.Min(wanted, PageSize), total - start));
    }

    private static HttpResponseMessage Content(string path)
    {
        var response = new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StreamContent(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)),
        };
        response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return response;
    }

    private static HttpResponseMessage Delete(string path)
    {
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
        else
            File.Delete(path);
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private static string? PathOf(string root, string id)
    {
        if (id == "root")
            return root;
        try
        {
            var relative = Encoding.UTF8.GetString(Convert.FromBase64String(id.Replace('-', '+').Replace('_', '/').PadRight((id.Length + 3) / 4 * 4, '=')));
            var full = Path.GetFullPath(Path.Combine(root, relative));
            return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string IdOf(string root, string path) =>
        path == root ? "root" : Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetRelativePath(root, path))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static bool Safe(string? name) => name is { Length: > 0 } && name is not ("." or "..") && !name.Contains('/') && !name.Contains('\0');

    private static string Time(string path) =>
        File.GetLastWriteTimeUtc(path).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static HttpResponseMessage Json(HttpStatusCode status, JsonObject body) =>
        new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Error(HttpStatusCode status, string code) =>
        Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = code } });
}
