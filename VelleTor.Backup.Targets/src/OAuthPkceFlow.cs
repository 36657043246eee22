using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>
/// Browser sign-in for a drive (RFC 8252, with PKCE of RFC 7636): the consent page opens in the
/// user's browser, the provider redirects to a loopback listener, and the code it brings is
/// exchanged for tokens. The program never sees a password.
/// </summary>
public sealed class OAuthPkceFlow
{
    /// <summary>How long the user has to finish on the consent page.</summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

    private readonly HttpClient _http;
    private readonly ILoopbackListener _listener;
    private readonly IBrowserLauncher _browser;
    private readonly TimeProvider _time;
    private readonly TimeSpan _timeout;
    private readonly CultureInfo _culture;

    /// <param name="time">Clock for token expiry and the wait; the system clock when null.</param>
    /// <param name="timeout">How long to wait for the browser; five minutes when null.</param>
    /// <param name="culture">Language of the consent page and of the page the browser is answered with.</param>
    public OAuthPkceFlow(HttpClient http, ILoopbackListener listener, IBrowserLauncher browser,
        TimeProvider? time, TimeSpan? timeout, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(listener);
        ArgumentNullException.ThrowIfNull(browser);
        _http = http;
        _listener = listener;
        _browser = browser;
        _time = time ?? TimeProvider.System;
        _timeout = timeout ?? DefaultTimeout;
        _culture = culture ?? CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Runs one sign-in and returns the tokens, with the refresh token the target is to keep.
    /// </summary>
    public async Task<OAuthTokens> SignInAsync(OAuthClient client, string targetId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        var provider = client.Provider;
        var redirect = _listener.Start("127.0.0.1");
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var query = new Dictionary<string, string>(provider.ExtraParameters, StringComparer.Ordinal)
        {
            ["response_type"] = "code",
            ["client_id"] = client.ClientId,
            ["redirect_uri"] = redirect.AbsoluteUri,
            ["scope"] = provider.Scope,
            ["code_challenge"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
            ["code_challenge_method"] = "S256",
            ["state"] = state,
        };
        if (_culture.Name.Length > 0)
        {
            query[provider.LanguageParameter] = _culture.Name;
        }

        await _browser.OpenAsync(new Uri(provider.AuthorizationEndpoint.AbsoluteUri + "?" + string.Join('&',
            query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)))), cancellationToken).ConfigureAwait(false);

        Uri callback;
        using (var timer = new CancellationTokenSource(_timeout, _time))
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timer.Token))
        {
            try
            {
                callback = await _listener.WaitForCallbackAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TargetException(new LocalizedMessage("TGT-2036", targetId, provider.Name),
                    $"Target '{targetId}' ({provider.Name}): no sign-in answer within {_timeout}.");
            }
        }

        var answer = HttpUtility.ParseQueryString(callback.Query);
        try
        {
            // Only the browser this flow sent carries the state; anything else is not its answer.
            if (answer["state"] is not { } returned
                || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(returned), Encoding.ASCII.GetBytes(state)))
            {
                throw new TargetException(new LocalizedMessage("TGT-2037", targetId, provider.Name, "state"),
                    $"Target '{targetId}' ({provider.Name}): the sign-in answer carried another state.");
            }

            if (answer["error"] is { } error)
            {
                throw error == "access_denied"
                    ? new TargetException(new LocalizedMessage("TGT-2032", targetId, provider.Name),
                        $"Target '{targetId}' ({provider.Name}): consent was refused.")
                    : new TargetException(new LocalizedMessage("TGT-2037", targetId, provider.Name, "authorize"),
                        $"Target '{targetId}' ({provider.Name}): the sign-in answered an error.");
            }

            var tokens = await OAuthTokenEndpoint.PostAsync(_http, client, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["grant_type"] = "authorization_code",
                ["code"] = answer["code"] ?? string.Empty,
                ["redirect_uri"] = redirect.AbsoluteUri,
                ["code_verifier"] = verifier,
            }, targetId, _time, cancellationToken).ConfigureAwait(false);

            // A sign-in without a refresh token leaves nothing for the target to keep.
            if (tokens.RefreshToken is null)
            {
                throw new TargetException(new LocalizedMessage("TGT-2037", targetId, provider.Name, "refresh_token"),
                    $"Target '{targetId}' ({provider.Name}): the token answer carried no refresh token.");
            }

            await _listener.CompleteAsync(true, Page(TargetsMessages.SignInPageSucceeded), cancellationToken).ConfigureAwait(false);
            return tokens;
        }
        catch (TargetException)
        {
            await _listener.CompleteAsync(false, Page(TargetsMessages.SignInPageFailed), CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>The page text in the flow's language; the code itself when there is no text.</summary>
    private string Page(string code) => TargetsMessages.Resources.GetString(code, _culture) ?? code;

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
