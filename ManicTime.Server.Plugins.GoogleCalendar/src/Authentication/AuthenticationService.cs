/*
 * Keeps each user's short-lived access token in memory and hands out the cached one until it nears
 * expiry; otherwise it gets a new one through AuthenticationApi's refresh call.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>The users' access tokens until shortly before they expire.</summary>
public class AccessTokenCache
{
    private readonly ConcurrentDictionary<int, (string Token, DateTime ExpiresAt)> _tokens = new();

    public string Get(int userId)
        => _tokens.TryGetValue(userId, out var token) && token.ExpiresAt > DateTime.UtcNow ? token.Token : null;

    public void Set(int userId, TokenResponse tokens)
    {
        // Expiry is set a minute early: an ExpiresIn of 3600 caches the token for 3540 seconds. An
        // ExpiresIn under 60 stores an expiry already past, so Get returns null at once. A new Set
        // replaces the user's entry.
        _tokens[userId] = (tokens.AccessToken, DateTime.UtcNow.AddSeconds(tokens.ExpiresIn - 60));
    }
}

public class AuthenticationService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly AccessTokenCache _accessTokenCache;

    public AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache)
    {
        _authenticationApi = authenticationApi;
        _accessTokenCache = accessTokenCache;
    }

    /// <summary>The user's cached access token, or a new one got with the refresh token.</summary>
    public async Task<string> GetAccessTokenAsync(int userId, Uri tokenBaseUrl, Configuration configuration, string refreshToken, CancellationToken cancellationToken)
    {
        var accessToken = _accessTokenCache.Get(userId);
        if (accessToken != null)
        {
            return accessToken;
        }

        // A failed refresh throws from AuthenticationApi and leaves the cache unchanged.
        var tokens = await _authenticationApi.RefreshAsync(tokenBaseUrl, configuration, refreshToken, cancellationToken).ConfigureAwait(false);
        _accessTokenCache.Set(userId, tokens);
        return tokens.AccessToken;
    }
}
