using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>The folder a Drive client stores its files under.</summary>
internal static class DriveFolder
{
    public const string DefaultName = "VelleTor";

    private static readonly SearchValues<char> ForbiddenChars = SearchValues.Create("<>:\"|?*");

    /// <summary>The folder's pieces, the default folder when the path has none.</summary>
    public static IReadOnlyList<string> Segments(string path)
    {
        // Backslashes count as separators, and empty or blank pieces are dropped, so "/a//b/" and
        // "a\\b" both give ["a", "b"].
        var segments = (path ?? string.Empty).Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A path made only of separators or spaces gives the default folder.
        return segments.Length > 0 ? segments : [DefaultName];
    }

    /// <summary>Whether <paramref name="path"/> can be a folder path; empty means the default.</summary>
    public static bool IsValid(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return true;
        }

        // The 512 limit applies to the raw path, separators and spaces included.
        if (path.Length > 512 || path.Any(char.IsControl))
        {
            return false;
        }

        foreach (var segment in path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A segment ending in '.' is rejected as well as "." and "..", so "logs." is refused.
            if (segment is "." or ".."
                || segment.Length > 200
                || segment.AsSpan().IndexOfAny(ForbiddenChars) >= 0
                || segment.EndsWith('.'))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Bearer-token keeper for the Drive clients: handing out a still-healthy
/// token, and swapping the refresh token when the provider returns a new one.
/// </summary>
internal sealed class OAuthTokenSource : IDisposable
{
    private static readonly TimeSpan Skew = TimeSpan.FromSeconds(60);

    private readonly SemaphoreSlim _gate = new(1, 1);

    private readonly string _targetId;
    private readonly OAuthClient _client;
    private readonly HttpClient _http;
    private readonly System.Action<VelleTor.Core.Security.Secret>? _persist;
    private readonly TimeProvider _time;

    private Secret _refreshToken;
    private OAuthTokens? _current;

    public OAuthTokenSource(string targetId, OAuthClient client, Secret refreshToken,
        HttpClient http, System.Action<VelleTor.Core.Security.Secret>? persist, TimeProvider time)
    {
        _targetId = targetId;
        _client = client;
        _refreshToken = refreshToken;
        _http = http;
        _persist = persist;
        _time = time;
    }

    /// <summary>The bearer for the next request, refreshing when it is near its expiry.</summary>
    public async Task<string> GetAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = _current;
            // The token is treated as expired 60 seconds early, so one handed out here does not
            // lapse while the request is on the wire. A token expiring in 45 seconds is refreshed
            // now.
            if (current is not null && current.ExpiresAtUtc - _time.GetUtcNow() > Skew)
            {
                return current.AccessToken.Reveal();
            }

            return await RefreshLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Renews after the <paramref name="rejected"/> token the provider refused; no-op when another request already did.</summary>
    public async Task RenewAsync(string rejected, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = _current;
            // A different current token means another request already renewed after this one was
            // refused, so refreshing again would only burn a refresh token.
            if (current is not null && !string.Equals(current.AccessToken.Reveal(), rejected, System.StringComparison.Ordinal))
            {
                return;
            }

            await RefreshLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Must only be called while holding _gate; concurrent callers would each spend the refresh
    /// token, and a provider that rotates refresh tokens would reject all but one.
    /// </summary>
    private async Task<string> RefreshLockedAsync(CancellationToken cancellationToken)
    {
        var tokens = await OAuthTokenEndpoint.PostAsync(_http, _client, new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = _refreshToken.Reveal()
        }, _targetId, _time, cancellationToken).ConfigureAwait(false);

        _current = tokens;

        var issued = tokens.RefreshToken;
        // The new refresh token is kept in memory before saving, so this process keeps working
        // even when saving fails below. A failed save leaves the stored token behind the one in
        // use.
        if (issued is not null && !string.Equals(issued.Reveal(), _refreshToken.Reveal(), System.StringComparison.Ordinal))
        {
            _refreshToken = issued;
            // Only file, permission and crypto failures of the save are swallowed; any other
            // exception propagates after _current and _refreshToken were already updated.
            try
            {
                _persist?.Invoke(issued);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
            }
        }

        return tokens.AccessToken.Reveal();
    }

    public void Dispose() => _gate.Dispose();
}

/// <summary>Decodes the reason a Drive or Dropbox answer gave, and turns a status into the target failure that fits it.</summary>
internal static class DriveErrors
{
    private static readonly HashSet<string> QuotaReasons = new(StringComparer.Ordinal)
    {
        "storageQuotaExceeded", "quotaLimitReached", "insufficientStorage", "quotaExceeded"
    };

    private static readonly HashSet<string> RateReasons = new(StringComparer.Ordinal)
    {
        "rateLimitExceeded", "userRateLimitExceeded", "activityLimitReached",
        "throttledRequest", "tooManyRequests", "serviceNotAvailable"
    };

    /// <summary>The machine reason the provider named, null when the body is not their error envelope.</summary>
    public static async Task<string?> ReadReasonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // The whole body is read as a string, so this is meant for error answers; a body that
            // is not JSON gives null through the catch rather than an exception.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("error", out var error))
            {
                return null;
            }

            if (error.ValueKind == JsonValueKind.Object)
            {
                // The reason is looked for first in error.errors[0].reason, then error.code, then
                // error.status; the first string found wins even when Clean then rejects it.
                if (error.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array
                    && errors.GetArrayLength() > 0 && errors[0].ValueKind == JsonValueKind.Object
                    && errors[0].TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String)
                {
                    return Clean(reason.GetString());
                }

                if (error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String)
                {
                    return Clean(code.GetString());
                }

                if (error.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String)
                {
                    return Clean(status.GetString());
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException)
        {
        }

        return null;
    }

    /// <summary>A reason only when it is a bare word: it ends up in someone's log.</summary>
    private static string? Clean(string? value)
        => value is { Length: > 0 and <= 60 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            ? value
            : null;

    /// <summary>
    /// Classifies a failed answer. 401 is the token rather than the file; a quota reason and a 507 mean the account is full;
    /// any other 403 is fatal, because a healthy token already failed to do this thing once. The message keeps the reason: it
    /// is what tells someone which scope or share is wrong.
    /// </summary>
    public static TargetException Map(int status, string? reason, string targetId, string provider, string subject)
    {
        // "named" is the status alone or "status/reason", for example "403/rateLimitExceeded".
        var named = reason is null ? status.ToString(CultureInfo.InvariantCulture) : $"{status}/{reason}";
        var message = $"Target '{targetId}' ({provider}): HTTP {status}{(reason is null ? string.Empty : ", reason " + reason)} for {subject}.";

        if (status == 401)
        {
            return new TargetException(new LocalizedMessage("TGT-2031", [targetId, provider]), message, false);
        }

        // The quota check comes before the 403 checks because a full account can answer 403 with a
        // quota reason; it must not be reported as a permission failure.
        if (status == 507 || reason is not null && QuotaReasons.Contains(reason))
        {
            return new TargetException(new LocalizedMessage("TGT-2033", [targetId, provider]), message, false);
        }

        // A 403 naming a rate reason is throttling, not refusal, and is marked retriable; every
        // other 403 falls through to the fatal case below.
        if (status == 403 && reason is not null && RateReasons.Contains(reason))
        {
            return new TargetException(new LocalizedMessage("TGT-2038", [targetId, provider, named]), message, true);
        }

        if (status == 403)
        {
            return new TargetException(new LocalizedMessage("TGT-2032", [targetId, provider]), message, false);
        }

        if (status == 404)
        {
            return new TargetException(new LocalizedMessage("TGT-2034", [targetId, subject]), message, false);
        }

        // 408, 429 and any 5xx are retriable; every other status, including other 4xx, is a fatal
        // failure that keeps the status and reason in its message.
        return status >= 500 || status == 408 || status == 429
            ? new TargetException(new LocalizedMessage("TGT-2038", [targetId, provider, named]), message, true)
            : new TargetException(new LocalizedMessage("TGT-2037", [targetId, provider, named]), message, false);
    }
}

/// <summary>
/// The HTTP a Drive client does: a fresh request per attempt, the token on it, one renewal
/// when the provider refuses it, and the pause a throttled request asked for.
/// </summary>
/// <remarks>
/// A request is rebuilt for every attempt because a message that has been sent cannot be sent
/// again, and a stream body cannot be replayed. <see cref="DriveHttp"/> owns the client's clock
/// and sleep so that a test of it never waits for real.
/// </remarks>
internal sealed class DriveHttp : IDisposable
{
    /// <summary>
    /// The longest a request waits out a Retry-After inline: a provider asking for more
    /// is not throttling this one request, and sleeping a whole backup is the failure to avoid.
    /// </summary>
    internal static readonly TimeSpan MaxInlineWait = TimeSpan.FromSeconds(60);

    private const int MaxInlineWaits = 3;

    private readonly string _targetId;
    private readonly string _provider;
    private readonly HttpClient _http;
    private readonly OAuthTokenSource _tokens;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeProvider _time;

    public DriveHttp(string targetId, string provider, HttpClient http, OAuthTokenSource tokens,
        Func<TimeSpan, CancellationToken, Task> delay, TimeProvider time)
    {
        _targetId = targetId;
        _provider = provider;
        _http = http;
        _tokens = tokens;
        _delay = delay;
        _time = time;
    }

    public string TargetId => _targetId;

    public string Provider => _provider;

    public Task Delay(TimeSpan delay, CancellationToken cancellationToken) => _delay(delay, cancellationToken);

    /// <summary>
    /// Sends the request built by <paramref name="build"/>, waiting out throttling up to <see cref="MaxInlineWaits"/>
    /// times and renewing the token once. <paramref name="build"/> must produce a new message each time it is called;
    /// the response is the caller's to dispose.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> build, bool authorize,
        CancellationToken cancellationToken, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var renewed = false;
        var waits = 0;

        while (true)
        {
            string? used = null;
            // A message can be sent only once, so each attempt builds a new one and disposes it
            // when the iteration ends.
            using var request = build();
            if (authorize)
            {
                used = await _tokens.GetAsync(cancellationToken).ConfigureAwait(false);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", used);
            }

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                                       || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // The connection or the response never arrived: a moment of network, not a file.
                throw new TargetException(new LocalizedMessage("TGT-2035", [_targetId, _provider]),
                    $"Target '{_targetId}' ({_provider}): {request.Method} failed: {ex.GetType().Name}.", true);
            }

            var status = (int)response.StatusCode;
            if (authorize && status == 401)
            {
                response.Dispose();
                if (renewed)
                {
                    throw new TargetException(new LocalizedMessage("TGT-2031", [_targetId, _provider]),
                        $"Target '{_targetId}' ({_provider}): HTTP 401 again after renewing the access token.", false);
                }

                renewed = true;
                // Only the first 401 leads to a renewal; a second 401 after renewing is thrown
                // above rather than looped on. Passing the token that was refused lets a
                // concurrent request's renewal count, so two requests failing together cause one
                // refresh, not two.
                await _tokens.RenewAsync(used!, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Only a throttle that names a short enough pause is waited out here; anything longer goes back to the caller.
            if ((status == 429 || status == 503) && waits < MaxInlineWaits
                && RetryAfter(response) is { } wait && wait <= MaxInlineWait)
            {
                response.Dispose();
                waits++;
                await _delay(wait, cancellationToken).ConfigureAwait(false);
                continue;
            }

            return response;
        }
    }

    /// <summary>Disposes <paramref name="response"/> and throws what its status means.</summary>
    public async Task EnsureSuccessAsync(HttpResponseMessage response, string subject, CancellationToken cancellationToken)
    {
        // A success response is left open for the caller; only a failure is disposed here.
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var status = (int)response.StatusCode;
        // The reason is read before disposing, since the body is unreadable afterwards.
        var reason = await DriveErrors.ReadReasonAsync(response, cancellationToken).ConfigureAwait(false);
        response.Dispose();
        throw DriveErrors.Map(status, reason, _targetId, _provider, subject);
    }

    private TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null)
        {
            return null;
        }

        // A negative delta is clamped to zero, meaning retry at once.
        if (retryAfter.Delta is { } delta)
        {
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }

        // A date already past also gives zero. The date is compared with the injected clock, so a
        // test controls the wait.
        if (retryAfter.Date is { } date)
        {
            var left = date - _time.GetUtcNow();
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }

        return null;
    }

    public void Dispose()
    {
        // DriveHttp disposes the token source and HttpClient it was given, so neither may be
        // shared with another DriveHttp.
        _tokens.Dispose();
        _http.Dispose();
    }
}

/// <summary>
/// Keeps its response open so the caller reads the content the provider sent and disposing it
/// cancels the download that is still running, which is what disposing a response's stream does.
/// </summary>
internal sealed class ResponseStream : Stream
{
    private readonly HttpResponseMessage _response;
    private readonly Stream _inner;

    public ResponseStream(HttpResponseMessage response, Stream inner)
    {
        _response = response;
        _inner = inner;
    }

    public override bool CanRead => _inner.CanRead;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length => throw new NotSupportedException();

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);

    public override int Read(Span<byte> buffer) => _inner.Read(buffer);

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => _inner.ReadAsync(buffer, cancellationToken);

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The inner stream is disposed before the response, so a download still running is
            // cancelled rather than drained.
            _inner.Dispose();
            _response.Dispose();
        }

        base.Dispose(disposing);
    }
}

internal readonly record struct ChunkResult(bool Done, long NextOffset, long Size, DateTimeOffset ModifiedUtc);

/// <summary>The provider no longer holds the upload session.</summary>
internal sealed class UploadSessionLostException : Exception;
