/*
 * Tracks in-progress Google sign-ins in memory, from producing the authorization URL to receiving
 * the callback. StartSession files the session under a fresh random state and returns the URL
 * carrying that state. CompleteSessionAsync finds the state, removes it and exchanges the code for
 * tokens with the session's client. Base URLs are read from the global settings of the current
 * request's services, so both calls need an active HttpContext.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>A sign-in at Google with the client of Configuration; a test only checks that the client works.</summary>
public record AuthenticationSession(Configuration Configuration, bool IsTest);

/// <summary>Sign-in sessions from the Google sign-in URL to the callback, by their state.</summary>
public class AuthenticationSessionService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly ILogger<AuthenticationSessionService> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ConnectionUrls _connectionUrls;
    private readonly ConcurrentDictionary<string, AuthenticationSession> _sessions = new();

    public AuthenticationSessionService(AuthenticationApi authenticationApi, ILogger<AuthenticationSessionService> logger,
        IHttpContextAccessor httpContextAccessor, ConnectionUrls connectionUrls)
    {
        _authenticationApi = authenticationApi;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _connectionUrls = connectionUrls;
    }

    /// <summary>Returns the Google sign-in URL of the session.</summary>
    public string StartSession(AuthenticationSession session)
    {
        // GUID in "N" format: 32 hex digits with no hyphens, new for each sign-in.
        var state = Guid.NewGuid().ToString("N");
        _sessions[state] = session;
        _logger.LogInformation("Google sign-in started for {Endpoint}.", _connectionUrls.RedirectUriEndpoint());
        return _authenticationApi.GetAuthorizationUrl(GetSettings().GetOAuthBaseUrl(), session.Configuration, state);
    }

    /// <summary>Ends the session of state, exchanging the code for tokens.</summary>
    public async Task<(AuthenticationSession Session, TokenResponse Tokens)> CompleteSessionAsync(string state, string code, CancellationToken cancellationToken)
    {
        // TryRemove makes each state usable once, so a replayed callback throws. The session is
        // removed before the exchange, so a failed exchange also uses it up.
        if (state == null || !_sessions.TryRemove(state, out var session))
        {
            throw new OperationValidationException("Unknown Google sign-in session.");
        }

        var tokens = await _authenticationApi.ExchangeCodeAsync(GetSettings().GetTokenBaseUrl(), session.Configuration, code, cancellationToken).ConfigureAwait(false);
        return (session, tokens);
    }

    /// <summary>
    /// A null HttpContext fails at the first member access, so this works only inside a request.
    /// </summary>
    private IGlobalAppSettingsSnapshot GetSettings()
        => _httpContextAccessor.HttpContext!.RequestServices.GetRequiredService<GlobalAppSettings>().GetSnapshot();
}
