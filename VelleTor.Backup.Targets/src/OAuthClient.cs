using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>The registered application a drive target signs in as.</summary>
/// <param name="ClientSecret">Google desktop clients have one; Microsoft public clients none.</param>
public sealed record OAuthClient(OAuthProvider Provider, string ClientId, Secret? ClientSecret);

/// <summary>What a token endpoint issued.</summary>
/// <param name="RefreshToken">Null when the provider kept the one in use.</param>
public sealed record OAuthTokens(Secret AccessToken, Secret? RefreshToken, DateTimeOffset ExpiresAtUtc);
