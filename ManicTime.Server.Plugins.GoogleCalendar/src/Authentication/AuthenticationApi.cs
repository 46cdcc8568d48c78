/*
 * Builds Google's OAuth 2.0 authorization URL and calls the token endpoint, both for the first
 * code exchange and for refreshing an access token. ExchangeCodeAsync and RefreshAsync each build
 * their grant form and pass it to RequestTokensAsync. That method adds the client credentials,
 * posts the form and deserializes the JSON reply into a TokenResponse.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>
/// Maps the token endpoint's snake_case JSON fields. ExpiresIn is in seconds, and RefreshToken
/// stays null when a reply carries none.
/// </summary>
public record TokenResponse(
    [property: JsonProperty("access_token")] string AccessToken,
    [property: JsonProperty("expires_in")] int ExpiresIn,
    [property: JsonProperty("refresh_token")] string RefreshToken);

/// <summary>Google's OAuth 2.0 endpoints: the sign-in URL and the token endpoint.</summary>
public class AuthenticationApi
{
    public const string CalendarScope = "https://www.googleapis.com/auth/calendar.readonly";

    private readonly IHttpClientFactory _httpClientFactory;

    public AuthenticationApi(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// The path is resolved relative to the base, so the base must end in a slash, as the default
    /// does, or its last segment is replaced. Offline access with a consent prompt asks Google for
    /// a refresh token. The state comes back unchanged on the redirect so the callback can find its
    /// session.
    /// </summary>
    public string GetAuthorizationUrl(Uri oauthBaseUrl, Configuration configuration, string state)
        => QueryHelpers.AddQueryString(new Uri(oauthBaseUrl, "o/oauth2/v2/auth").ToString(), new Dictionary<string, string>
        {
            ["client_id"] = configuration.ClientId,
            ["redirect_uri"] = configuration.RedirectUri,
            ["response_type"] = "code",
            ["scope"] = CalendarScope,
            ["access_type"] = "offline",
            ["prompt"] = "consent",
            ["state"] = state
        });

    public Task<TokenResponse> ExchangeCodeAsync(Uri tokenBaseUrl, Configuration configuration, string code, CancellationToken cancellationToken)
        => RequestTokensAsync(tokenBaseUrl, configuration, new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = configuration.RedirectUri
        }, cancellationToken);

    public Task<TokenResponse> RefreshAsync(Uri tokenBaseUrl, Configuration configuration, string refreshToken, CancellationToken cancellationToken)
        => RequestTokensAsync(tokenBaseUrl, configuration, new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken
        }, cancellationToken);

    private async Task<TokenResponse> RequestTokensAsync(Uri tokenBaseUrl, Configuration configuration, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        // Writes into the caller's form; both callers pass a fresh dictionary.
        form["client_id"] = configuration.ClientId;
        form["client_secret"] = configuration.ClientSecret;
        using var response = await _httpClientFactory.CreateClient()
            .PostAsync(new Uri(tokenBaseUrl, "token"), new FormUrlEncodedContent(form), cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that Google's error reply ends up in the
        // exception message.
        if (!response.IsSuccessStatusCode)
        {
            throw new OperationValidationException("Google refused the sign-in: " + body);
        }

        return JsonConvert.DeserializeObject<TokenResponse>(body);
    }
}
