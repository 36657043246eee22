using System.Globalization;
using System.Text.Json;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>The token request of RFC 6749 §4.1.3 and §6: a form post, answered with JSON.</summary>
internal static class OAuthTokenEndpoint
{
    /// <summary>The lifetime assumed when an answer names none.</summary>
    private static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Posts <paramref name="form"/> (the grant) with the client's credentials to the provider's
    /// token endpoint. A refused refresh token means a new sign-in (<c>TGT-2031</c>); the network and
    /// the provider's own outages are transient.
    /// </summary>
    public static async Task<OAuthTokens> PostAsync(HttpClient http, OAuthClient client,
        Dictionary<string, string> form, string targetId, TimeProvider time, CancellationToken cancellationToken)
    {
        var provider = client.Provider.Name;
        // client_id is always set from the client, replacing any value the grant form carried.
        var fields = new Dictionary<string, string>(form, StringComparer.Ordinal) { ["client_id"] = client.ClientId };
        if (client.ClientSecret is { } secret)
        {
            // Sent only when the client has a secret; Microsoft public clients send none.
            fields["client_secret"] = secret.Reveal();
        }

        HttpResponseMessage response;
        try
        {
            using var content = new FormUrlEncodedContent(fields);
            response = await http.PostAsync(client.Provider.TokenEndpoint, content, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new TargetException(new LocalizedMessage("TGT-2035", targetId, provider),
                $"Target '{targetId}' ({provider}): the token request failed: {ex.GetType().Name}.", isTransient: true);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            // The body is read before the status check so an error answer can be classified by its
            // error word.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A body that is not JSON leaves root null, and every lookup through String then gives
            // null.
            using var document = DriveTargetBase.TryParse(body);
            var root = document?.RootElement;
            if (!response.IsSuccessStatusCode)
            {
                // The error is a bare word such as invalid_grant; anything else stays out of the log.
                var error = String(root, "error") is { Length: <= 60 } word && word.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.')
                    ? word : null;
                // For example 400 with invalid_request gives "400/invalid_request"; a 502 with no
                // usable word gives just "502".
                var named = error is null ? status.ToString(CultureInfo.InvariantCulture) : $"{status}/{error}";
                var detail = $"Target '{targetId}' ({provider}): the token endpoint answered HTTP {named}.";
                if (error == "invalid_grant")
                {
                    // The refresh token was revoked or has expired: only a new sign-in helps.
                    throw new TargetException(new LocalizedMessage("TGT-2031", targetId, provider), detail);
                }

                // 5xx, 408 and 429 may pass and are transient; any other refusal is final until
                // the setup changes.
                throw status >= 500 || status is 408 or 429
                    ? new TargetException(new LocalizedMessage("TGT-2038", targetId, provider, named), detail, isTransient: true)
                    : new TargetException(new LocalizedMessage("TGT-2037", targetId, provider, named), detail);
            }

            // A success without an access token is marked transient, so the request may be tried
            // again.
            if (String(root, "access_token") is not { Length: > 0 } access)
            {
                throw new TargetException(new LocalizedMessage("TGT-2037", targetId, provider, "token"),
                    $"Target '{targetId}' ({provider}): the token answer carried no access_token.", isTransient: true);
            }

            // root is non-null here because String found an access token only inside an object.
            // expires_in may be a number or a digit string: 3600 or "3600" gives one hour; "-5" or
            // " 3600" is refused by NumberStyles.None and the default hour applies.
            var lifetime = root!.Value.TryGetProperty("expires_in", out var expires) switch
            {
                true when expires.ValueKind == JsonValueKind.Number && expires.TryGetInt64(out var seconds) => TimeSpan.FromSeconds(seconds),
                true when expires.ValueKind == JsonValueKind.String && long.TryParse(expires.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) => TimeSpan.FromSeconds(seconds),
                _ => DefaultLifetime,
            };
            var refresh = String(root, "refresh_token");
            // An empty refresh token counts as none, meaning the provider kept the one in use;
            // expiry is measured from the injected clock after the answer arrived.
            return new OAuthTokens(new Secret(access), string.IsNullOrEmpty(refresh) ? null : new Secret(refresh),
                time.GetUtcNow() + lifetime);
        }
    }

    private static string? String(JsonElement? root, string property) =>
        root is { ValueKind: JsonValueKind.Object } element
        && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
