/*
 * Links the stored per-user Google tokens to the calls that need them and finishes the browser
 * sign-in. ServerAuthenticationService reads the server's OAuth client and the user's encrypted
 * refresh token from settings, then gets an access token through AuthenticationService's cache.
 * ServerAuthenticationSessionService ends a sign-in session at the callback. For a real connection
 * it seeds the access-token cache, stores the refresh token and creates the timeline through
 * SettingsService; for a test it only confirms that the exchange worked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>
/// An access token paired with the API base URL read from settings, so that calls go to the
/// configured host.
/// </summary>
public record UserAccess(string AccessToken, Uri ApiBaseUrl);

/// <summary>Access to Google Calendar for the users who connected it, through their stored refresh tokens.</summary>
public class ServerAuthenticationService
{
    private readonly AuthenticationService _authenticationService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ISecretCipher _secretCipher;

    public ServerAuthenticationService(AuthenticationService authenticationService, GlobalAppSettings globalAppSettings, ISecretCipher secretCipher)
    {
        _authenticationService = authenticationService;
        _globalAppSettings = globalAppSettings;
        _secretCipher = secretCipher;
    }

    /// <summary>Null when the server has no client or the user is not connected.</summary>
    public async Task<UserAccess> GetUserAccessAsync(int userId, CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot();
        // Null when no client id is stored.
        var configuration = settings.GetConfiguration(_secretCipher);
        // The refresh token lives in the user's scope and is stored encrypted; it is decrypted
        // only when handed to the refresh call.
        var refreshToken = _globalAppSettings.GetSnapshot(GoogleCalendarSettings.UserScope(userId)).Get<string>(GoogleCalendarSettings.RefreshTokenKey);
        // Either missing piece makes the user count as not connected, and DataAccessApi then
        // returns no events instead of failing.
        if (configuration == null || refreshToken == null)
        {
            return null;
        }

        var accessToken = await _authenticationService.GetAccessTokenAsync(userId, settings.GetTokenBaseUrl(), configuration, _secretCipher.Decrypt(refreshToken), cancellationToken).ConfigureAwait(false);
        return new UserAccess(accessToken, settings.GetApiBaseUrl());
    }
}

/// <summary>Ends the signed-in user's Google sign-in: keeps the tokens and sends the user back to the plug-in's page.</summary>
public class ServerAuthenticationSessionService
{
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly TranslationCache _translationCache;
    private readonly SettingsService _settingsService;
    private readonly ConnectionUrls _connectionUrls;
    private readonly ILogger<ServerAuthenticationSessionService> _logger;
    private readonly AccessTokenCache _accessTokenCache;
    private readonly ITenantAccessor _tenantAccessor;

    public ServerAuthenticationSessionService(AuthenticationSessionService authenticationSessionService, TranslationCache translationCache,
        SettingsService settingsService, ConnectionUrls connectionUrls, ILogger<ServerAuthenticationSessionService> logger,
        AccessTokenCache accessTokenCache, ITenantAccessor tenantAccessor)
    {
        _authenticationSessionService = authenticationSessionService;
        _translationCache = translationCache;
        _settingsService = settingsService;
        _connectionUrls = connectionUrls;
        _logger = logger;
        _accessTokenCache = accessTokenCache;
        _tenantAccessor = tenantAccessor;
    }

    /// <summary>Returns where the user is sent, relative to the server's root.</summary>
    public async Task<string> HandleCallbackAsync(string state, string code, ServerUser user, CancellationToken cancellationToken)
    {
        // Throws for an unknown or already used state before anything is stored.
        var (session, tokens) = await _authenticationSessionService.CompleteSessionAsync(state, code, cancellationToken).ConfigureAwait(false);
        // A test sign-in discards the tokens, so testing the client never connects the signed-in
        // user's own calendar.
        if (!session.IsTest)
        {
            // Seeding the cache with the fresh access token lets the first calendar read skip a
            // refresh.
            _accessTokenCache.Set(user.UserId, tokens);
            await _settingsService.ConnectUserAsync(user, tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Google Calendar connected by user {UserId} (tenant {Tenant}).", user.UserId, _tenantAccessor?.Tenant?.UserId);
        }

        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // Picks the confirmation text by session kind and escapes it into the settings page's
        // query string.
        var message = translation.Mapper[session.IsTest ? "googleCalendar.connectionWorks" : "googleCalendar.connected"];
        return $"{_connectionUrls.Settings()}?message={Uri.EscapeDataString(message)}";
    }
}
