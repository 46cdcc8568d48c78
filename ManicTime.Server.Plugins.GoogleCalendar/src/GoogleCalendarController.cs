/*
 * Exposes the plugin's authenticated HTTP endpoints under ui-api/googlecalendar, each a thin
 * pass-through to services taken from the shared GoogleCalendarServiceProvider.Instance.
 * SettingsService reads and saves the settings and configuration forms and handles remove and
 * disconnect. TestConnection starts the OAuth sign-in through AuthenticationSessionService, and
 * the callback finishes it through ServerAuthenticationSessionService.
 */
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.Users;
using ManicTime.Server.Plugins.GoogleCalendar.Authentication;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;

namespace ManicTime.Server.Plugins.GoogleCalendar;

[ApiController]
[Authorize]
[Route("ui-api/googlecalendar")]
public class GoogleCalendarController : ControllerBase
{
    private readonly IUserAccessor _userAccessor;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly SettingsService _settingsService;
    private readonly ServerAuthenticationSessionService _serverAuthenticationSessionService;
    private readonly ConnectionUrls _connectionUrls;

    /// <summary>
    /// Services are read from the static GoogleCalendarServiceProvider.Instance rather than
    /// injected, so GoogleCalendarPlugin.Initialize must run before any request reaches this
    /// controller; until then Instance is null and construction throws. Because the provider
    /// creates each service only once, every controller instance gets the same service objects.
    /// </summary>
    public GoogleCalendarController(IUserAccessor userAccessor)
    {
        _userAccessor = userAccessor;
        _authenticationSessionService = GoogleCalendarServiceProvider.Instance.GetAuthenticationSessionService();
        _serverAuthenticationSessionService = GoogleCalendarServiceProvider.Instance.GetServerAuthenticationSessionService();
        _settingsService = GoogleCalendarServiceProvider.Instance.GetSettingsService();
        _connectionUrls = GoogleCalendarServiceProvider.Instance.GetConnectionUrls();
    }

    [HttpGet("callback")]
    public async Task<IActionResult> GetAuthCallback(string state, string code, CancellationToken cancellationToken)
    {
        // The state and code query values are passed on together with the current user. The
        // returned value is treated as a path relative to the application root, so the "~/" prefix
        // lets Redirect resolve it against the app base.
        var redirectUri = await _serverAuthenticationSessionService.HandleCallbackAsync(state, code, _userAccessor.User, cancellationToken).ConfigureAwait(false);
        return Redirect("~/" + redirectUri);
    }

    [HttpGet("getoauthuri")]
    public ConnectionAction GetOAuthUri()
    {
        return _settingsService.GetOAuthUriAction();
    }

    [HttpGet("settings")]
    public Task<Oblatix.ManicTime.Server.Plugins.Connections.Forms.ConnectionForm> GetSettings()
    {
        return _settingsService.GetSettingsFormAsync();
    }

    [HttpPost("settings")]
    public Task<ConnectionAction> PostSettings(SettingsForm settings)
    {
        return _settingsService.SaveSettingsFormAsync(settings);
    }

    [HttpGet("configure")]
    public Task<Oblatix.ManicTime.Server.Plugins.Connections.Forms.ConnectionForm> GetConfiguration()
    {
        return _settingsService.GetConfigurationFormAsync();
    }

    [HttpPost("configure")]
    public Task<ConnectionAction> PostConfiguration(ConfigurationForm form)
    {
        // Configuration.FromForm leaves RedirectUri null, unlike TestConnection, which fills it in
        // from the current request.
        return _settingsService.SaveConfigurationFormAsync(Configuration.FromForm(form));
    }

    [HttpPost("editconfiguration")]
    public Task<ConnectionAction> EditConfiguration(ConfigurationForm form, CancellationToken cancellationToken)
    {
        return _settingsService.EditConfigurationFormAsync(Configuration.FromForm(form), cancellationToken);
    }

    [HttpPost("testconnection")]
    public ConnectionAction TestConnection(ConfigurationForm form)
    {
        // The redirect URI is built with Request.GetAbsoluteUrl from the plugin's redirect
        // endpoint, so it depends on the request being served. The form's client ID and secret go
        // straight into the session. The login URL that StartSession returns goes back to the UI
        // as an Open action.
        var loginUrl = _authenticationSessionService.StartSession(new AuthenticationSession(new Configuration(form.ClientId, form.ClientSecret, Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint())), true));
        return new ConnectionAction("testconnection", loginUrl, ConnectionActionType.Open, null, null);
    }

    [HttpGet("remove")]
    public Task<ConnectionAction> RemoveAllPluginData(CancellationToken cancellationToken)
    {
        return _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);
    }

    [HttpGet("disconnect")]
    public Task<ConnectionAction> DeleteData()
    {
        return _settingsService.DisconnectUserAsync();
    }
}
