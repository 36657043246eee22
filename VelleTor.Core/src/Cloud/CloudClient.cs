using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelleTor.Core.Cloud;

/// <summary>
/// The agent's side of the cloud API: every call is a JSON POST to a path relative to the API
/// base URL (read anew on each call), paired calls carry the agent key as a bearer token, and
/// every answer, including no answer, comes back as a <see cref="CloudResponse"/>.
/// </summary>
/// <remarks>
/// Paths: <c>agent/pair</c>, <c>agent/heartbeat</c>, <c>agent/runs</c>, <c>agent/logs</c>,
/// <c>agent/ack</c>, <c>license/activate</c>; the callers name <c>license/redeem</c>,
/// <c>license/release</c> and the modules' upload paths themselves. A refusal carries its code in
/// the <c>error</c> field of the JSON body.
/// </remarks>
public sealed class CloudClient : IDisposable
{
    public const string PairPath = "agent/pair";
    public const string HeartbeatPath = "agent/heartbeat";
    public const string RunsPath = "agent/runs";
    public const string LogsPath = "agent/logs";
    public const string AckPath = "agent/ack";
    public const string ActivatePath = "license/activate";

    /// <summary>The cloud's error code for "this agent's uploads are switched off on the portal".</summary>
    public const string DataUploadDisabledError = "data_upload_disabled";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly Func<string?> _baseUrl;
    private readonly Func<string?> _agentKey;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <param name="http">Tests only; null gives the client its own HttpClient for its lifetime.</param>
    public CloudClient(Func<string?> baseUrl, Func<string?> agentKey, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentNullException.ThrowIfNull(agentKey);
        _baseUrl = baseUrl;
        _agentKey = agentKey;
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = Timeout };
    }

    /// <summary>Whether an agent key is at hand for paired calls.</summary>
    public bool HasKey => !string.IsNullOrEmpty(_agentKey());

    public Task<CloudResponse> PairAsync(JsonObject body, CancellationToken cancellationToken) =>
        PostAsync(PairPath, body, pairedCall: false, cancellationToken);

    public Task<CloudResponse> HeartbeatAsync(JsonObject body, CancellationToken cancellationToken) =>
        PostAsync(HeartbeatPath, body, pairedCall: true, cancellationToken);

    public Task<CloudResponse> RunsAsync(JsonObject body, CancellationToken cancellationToken) =>
        PostAsync(RunsPath, body, pairedCall: true, cancellationToken);

    public Task<CloudResponse> LogsAsync(JsonObject body, CancellationToken cancellationToken) =>
        PostAsync(LogsPath, body, pairedCall: true, cancellationToken);

    public Task<CloudResponse> AckAsync(JsonObject body, CancellationToken cancellationToken) =>
        PostAsync(AckPath, body, pairedCall: true, cancellationToken);

    /// <summary>Asks the cloud to record a signed licence key for this server.</summary>
    public Task<CloudResponse> ActivateLicenseAsync(string licenseKey, CancellationToken cancellationToken) =>
        PostAsync(ActivatePath, new JsonObject { ["key"] = licenseKey }, pairedCall: true, cancellationToken);

    /// <summary>POSTs <paramref name="body"/> to <paramref name="endpoint"/> under the base URL;
    /// a paired call sends the agent key.</summary>
    public async Task<CloudResponse> PostAsync(string endpoint, JsonObject body, bool pairedCall,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpoint);
        ArgumentNullException.ThrowIfNull(body);
        var baseUrl = _baseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl))
            return new CloudResponse(CloudOutcome.NotConfigured, 0, null, null);
        if (!CloudEndpoint.TryParse(baseUrl, out var baseUri))
            return new CloudResponse(CloudOutcome.AddressRejected, 0, null, null);
        string? key = null;
        if (pairedCall)
        {
            key = _agentKey();
            if (string.IsNullOrEmpty(key))
                return new CloudResponse(CloudOutcome.Unauthorized, 0, null, null);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post,
            new Uri(new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/"), endpoint.TrimStart('/')))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (key is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue(ProductInfo.Name, ProductInfo.Version));

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var json = Parse(text);
            var status = (int)response.StatusCode;
            var error = json?["error"] is JsonValue e && e.TryGetValue(out string? code) ? code : null;
            return new CloudResponse(Classify(response.StatusCode, error), status, error, json);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // No answer (connection refused, DNS, TLS, timeout): a passing problem.
            return new CloudResponse(CloudOutcome.Unreachable, 0, null, null);
        }
    }

    private static CloudOutcome Classify(HttpStatusCode status, string? error)
    {
        var code = (int)status;
        if (code is >= 200 and < 300)
            return CloudOutcome.Ok;
        if (string.Equals(error, DataUploadDisabledError, StringComparison.Ordinal))
            return CloudOutcome.DataUploadDisabled;
        return status switch
        {
            HttpStatusCode.Unauthorized => CloudOutcome.Unauthorized,
            HttpStatusCode.Gone => CloudOutcome.Revoked,
            HttpStatusCode.RequestEntityTooLarge => CloudOutcome.PayloadTooLarge,
            // Busy, throttled or broken on the cloud's side: worth another try later.
            HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => CloudOutcome.Unreachable,
            _ when code >= 500 => CloudOutcome.Unreachable,
            _ => CloudOutcome.Rejected,
        };
    }

    private static JsonObject? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
    }
}
