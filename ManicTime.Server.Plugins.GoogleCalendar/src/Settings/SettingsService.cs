/*
 * Backs the plug-in's settings pages for the signed-in user and the administrator. Users start a
 * Google sign-in through GetOAuthUriAction, view and save their calendar id, and disconnect.
 * Administrators save the OAuth client, with the secret stored encrypted, and can remove every
 * timeline and setting of the plug-in. ConnectUserAsync runs after a successful sign-in to store
 * the refresh token and give the user a timeline. The current user and authorization come from the
 * active HttpContext, so these calls need one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Server.Plugins.GoogleCalendar.Authentication;
using ManicTime.Server.Plugins.GoogleCalendar.DataAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

/// <summary>The plug-in's forms and connection calls for the signed-in user: the server's OAuth client, the user's connection and calendar.</summary>
public class SettingsService
{
    /// <summary>
    /// Marks this plug-in's timelines. ConnectUserAsync and
    /// RemovePluginConfigurationAndAllDataAsync find them by this name, so existing timelines stop
    /// matching if it changes.
    /// </summary>
    public const string TimelineSourceName = "ManicTime.Server.GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;
    private readonly TranslationCache _translationCache;
    private readonly ConnectionUrls _connectionUrls;
    private readonly ISecretCipher _secretCipher;
    private readonly WebHostConfiguration _webHostConfiguration;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public SettingsService(DataAccessApi dataAccessApi, GlobalAppSettings globalAppSettings, ITimelineService timelineService,
        IUserDatabase userDatabase, TranslationCache translationCache, ConnectionUrls connectionUrls, ISecretCipher secretCipher,
        WebHostConfiguration webHostConfiguration, AuthenticationSessionService authenticationSessionService, IHttpContextAccessor httpContextAccessor)
    {
        _globalAppSettings = globalAppSettings;
        _timelineService = timelineService;
        _userDatabase = userDatabase;
        _translationCache = translationCache;
        _connectionUrls = connectionUrls;
        _secretCipher = secretCipher;
        _webHostConfiguration = webHostConfiguration;
        _authenticationSessionService = authenticationSessionService;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// A null context fails at the first member access, so the members using it work only inside a
    /// request.
    /// </summary>
    private HttpContext Context => _httpContextAccessor.HttpContext!;

    private ServerUser CurrentUser => Context.RequestServices.GetRequiredService<IUserAccessor>().User;

    /// <summary>
    /// A Reload action carrying only an id, which names the form that asked for it.
    /// </summary>
    private static ConnectionAction Reload(string id) => new(id, null, ConnectionActionType.Reload, null, null);

    public ConnectionAction GetOAuthUriAction()
    {
        // Fails before any session starts when no client id is stored.
        var configuration = _globalAppSettings.GetSnapshot().GetConfiguration(_secretCipher)
                            ?? throw new OperationValidationException("Google Calendar is not configured.");
        // The redirect URI comes from the current request's absolute URL. The with expression
        // copies the configuration, so the stored client is unchanged while the session carries
        // this URI for both the authorization URL and the later code exchange.
        var redirectUri = Context.Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint());
        var url = _authenticationSessionService.StartSession(new AuthenticationSession(configuration with { RedirectUri = redirectUri }, false));
        return new ConnectionAction("oauth", url, ConnectionActionType.Open, null, null);
    }

    public async Task<ConnectionForm> GetSettingsFormAsync()
    {
        var mapper = (await _translationCache.GetTranslationAsync().ConfigureAwait(false)).Mapper;
        var settings = _globalAppSettings.GetSnapshot(GoogleCalendarSettings.UserScope(CurrentUser.UserId));
        // Connected is true whenever a refresh token is stored, whether or not it still works. The
        // calendar id shows "primary" when none is saved.
        return new ConnectionForm(mapper["googleCalendar.title"], new[]
        {
            new ConnectionFormField("Connected", mapper["googleCalendar.connected"], ConnectionFormFieldType.Label, settings.Get<string>(GoogleCalendarSettings.RefreshTokenKey) != null),
            new ConnectionFormField(nameof(SettingsForm.CalendarId), mapper["googleCalendar.calendarId"], ConnectionFormFieldType.Text, settings.GetCalendarId())
        }, _connectionUrls.Settings());
    }

    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm settings)
    {
        using var updater = await _globalAppSettings.GetUpdaterAsync(new[] { GoogleCalendarSettings.UserScope(CurrentUser.UserId) }).ConfigureAwait(false);
        // Blank input stores null, which GetCalendarId reads back as "primary". Other input is
        // trimmed, so "  work  " is stored as "work". No administrator check is made, since this
        // writes only the current user's scope.
        updater.Set(GoogleCalendarSettings.CalendarIdKey, string.IsNullOrWhiteSpace(settings.CalendarId) ? null : settings.CalendarId.Trim());
        await updater.CommitAsync().ConfigureAwait(false);
        return Reload("settings");
    }

    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
        var mapper = (await _translationCache.GetTranslationAsync().ConfigureAwait(false)).Mapper;
        // The secret field is always sent empty, so a stored secret never goes back to the
        // browser. The redirect URI is a label to register with Google, built from the configured
        // host URL without its trailing slash plus the endpoint path.
        return new ConnectionForm(mapper["googleCalendar.title"], new[]
        {
            new ConnectionFormField(nameof(Configuration.ClientId), mapper["googleCalendar.clientId"], ConnectionFormFieldType.Text, _globalAppSettings.GetSnapshot().Get<string>(GoogleCalendarSettings.ClientIdKey)),
            new ConnectionFormField(nameof(Configuration.ClientSecret), mapper["googleCalendar.clientSecret"], ConnectionFormFieldType.Password, null),
            new ConnectionFormField(nameof(Configuration.RedirectUri), mapper["googleCalendar.redirectUri"], ConnectionFormFieldType.Label,
                $"{_webHostConfiguration.Url.TrimEnd('/')}/{_connectionUrls.RedirectUriEndpoint()}")
        }, _connectionUrls.Configure());
    }

    public Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
        => EditConfigurationFormAsync(configuration, CancellationToken.None);

    /// <summary>Stores the client; a blank secret keeps the stored one; another client id disconnects every user.</summary>
    public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        // Only administrators may change the client; the check comes before any read or write.
        AssertAdministrator();
        if (string.IsNullOrWhiteSpace(configuration.ClientId))
        {
            throw new OperationValidationException("Client id is required.");
        }

        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var previousClientId = updater.Get<string>(GoogleCalendarSettings.ClientIdKey);
        // A secret is required only when no client id was stored before. Later saves with a blank
        // secret keep the stored encrypted one.
        if (string.IsNullOrEmpty(configuration.ClientSecret) && previousClientId == null)
        {
            throw new OperationValidationException("Client secret is required.");
        }

        updater.Set(GoogleCalendarSettings.ClientIdKey, configuration.ClientId.Trim());
        if (!string.IsNullOrEmpty(configuration.ClientSecret))
        {
            updater.Set(GoogleCalendarSettings.ClientSecretKey, _secretCipher.Encrypt(configuration.ClientSecret.Trim()));
        }

        // The new client is committed before any user is disconnected, so a failure while deleting
        // tokens still leaves the new client saved.
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The comparison uses the trimmed id, so saving " abc " after "abc" disconnects nobody. A
        // different id removes every user's refresh token, each in its own commit.
        if (previousClientId != null && previousClientId != configuration.ClientId.Trim())
        {
            foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            {
                await DeleteRefreshTokenAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            }
        }

        return Reload("configure");
    }

    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        AssertAdministrator();
        var garbageCollector = GoogleCalendarServiceProvider.Instance.GetGarbageCollector();
        // Deletes this source's timelines before the settings, recording the current user as the
        // one who deleted them.
        foreach (var timeline in (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.Source?.Name == TimelineSourceName))
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "Google Calendar plug-in removed", CurrentUser.UserId, cancellationToken).ConfigureAwait(false);
        }

        foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            await garbageCollector.RemoveUserDataAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }

        // The client keys go last, after every user's data.
        await garbageCollector.RemoveConfigurationAsync(cancellationToken).ConfigureAwait(false);
        return Reload("remove");
    }

    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        // Only the refresh token is removed. The calendar id and the timeline stay, so
        // reconnecting reuses the same timeline.
        await DeleteRefreshTokenAsync(CurrentUser.UserId, CancellationToken.None).ConfigureAwait(false);
        return Reload("disconnect");
    }

    /// <summary>Keeps the user's refresh token and gives the user a Google Calendar timeline if the user has none.</summary>
    public async Task ConnectUserAsync(ServerUser user, string refreshToken, CancellationToken cancellationToken)
    {
        // A null refresh token leaves any stored one in place; the timeline check still runs.
        if (refreshToken != null)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync(new[] { GoogleCalendarSettings.UserScope(user.UserId) }, cancellationToken).ConfigureAwait(false);
            updater.Set(GoogleCalendarSettings.RefreshTokenKey, _secretCipher.Encrypt(refreshToken));
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // A timeline is added only when the user owns none from this source, so reconnecting does
        // not add another. Its timeline and publish keys are fresh "N"-format GUIDs.
        if (!timelines.Any(t => t.OwnerId == user.UserId && t.Source?.Name == TimelineSourceName))
        {
            await _timelineService.AddTimelineAsync(new Timeline
            {
                TimelineKey = Guid.NewGuid().ToString("N"),
                PublishKey = Guid.NewGuid().ToString("N"),
                OwnerId = user.UserId,
                Schema = TimelineSchema.Create(TimelineTypeName),
                Source = new TimelineSource { Name = TimelineSourceName }
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DeleteRefreshTokenAsync(int userId, CancellationToken cancellationToken)
    {
        using var updater = await _globalAppSettings.GetUpdaterAsync(new[] { GoogleCalendarSettings.UserScope(userId) }, cancellationToken).ConfigureAwait(false);
        updater.Delete(GoogleCalendarSettings.RefreshTokenKey);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the request's authorization token for the EditSettings operation.
    /// </summary>
    private void AssertAdministrator()
        => Context.RequestServices.GetRequiredService<IAuthorizationTokenAccessor>().Token.AssertAuthorized(Operation.EditSettings);
}
