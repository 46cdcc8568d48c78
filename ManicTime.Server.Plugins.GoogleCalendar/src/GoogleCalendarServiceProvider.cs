/*
 * Acts as the plugin's own composition root. Each service is created on first request, at most
 * once per provider, from other services of this provider and from the host's IServiceProvider.
 * Each Get method returns the Value of a Lazy built in the constructor, and the factories call
 * those Get methods for their dependencies. The graph is therefore built on demand and shared; for
 * example, one AccessTokenCache serves both AuthenticationService and
 * ServerAuthenticationSessionService. The static Instance makes one provider reachable from code,
 * such as the controller, that is not created with it.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using ManicTime.Server.Plugins.GoogleCalendar.Authentication;
using System;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using ManicTime.Server.Plugins.GoogleCalendar.DataAccess;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;

namespace ManicTime.Server.Plugins.GoogleCalendar;

public class GoogleCalendarServiceProvider
{
    /// <summary>
    /// Set by GoogleCalendarPlugin.Initialize and null until then, so any Get call through it
    /// before that throws NullReferenceException.
    /// </summary>
    public static GoogleCalendarServiceProvider Instance { get; set; }

    /// <summary>
    /// A Lazy&lt;T&gt; created with only a factory uses the thread-safe ExecutionAndPublication
    /// mode, so each factory runs at most once even under concurrent first access. A factory that
    /// reaches its own Value through its dependencies throws InvalidOperationException; new
    /// dependencies must not form such a cycle.
    /// </summary>
    private readonly Lazy<AuthenticationService> _authenticationService;
    private readonly Lazy<AuthenticationSessionService> _authenticationSessionService;
    private readonly Lazy<AuthenticationApi> _authenticationApi;
    private readonly Lazy<ServerAuthenticationService> _serverAuthenticationService;
    private readonly Lazy<ServerAuthenticationSessionService> _serverAuthenticationSessionService;
    private readonly Lazy<SettingsService> _settingsService;
    private readonly Lazy<DataAccessApi> _dataAccessApi;
    private readonly Lazy<GarbageCollector> _garbageCollector;
    private readonly Lazy<ConnectionProvider> _connectionProvider;
    private readonly Lazy<ActivityReader> _activityReader;
    private readonly Lazy<ConnectionUrls> _connectionUrls;
    private readonly Lazy<AccessTokenCache> _accessTokenCache;

    /// <summary>
    /// The factories capture this and serviceProvider and run only on the first Value. The order of
    /// the assignments below therefore does not matter, as long as nothing reads a Value inside the
    /// constructor.
    /// </summary>
    public GoogleCalendarServiceProvider(IServiceProvider serviceProvider)
    {
        _accessTokenCache = new Lazy<AccessTokenCache>(() =>
        {
            return new AccessTokenCache();
        });
        _authenticationService = new Lazy<AuthenticationService>(() =>
        {
            var authenticationApi = GetAuthenticationApi();
            return new AuthenticationService(authenticationApi, GetAccessTokenCache());
        });
        _connectionUrls = new Lazy<ConnectionUrls>(() =>
        {
            return new ConnectionUrls(Urls.PluginRoot);
        });
        _authenticationSessionService = new Lazy<AuthenticationSessionService>(() =>
        {
            var authenticationApi = GetAuthenticationApi();
            return new AuthenticationSessionService(
                authenticationApi,
                serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<AuthenticationSessionService>(),
                serviceProvider.GetRequiredService<IHttpContextAccessor>(),
                GetConnectionUrls());
        });
        _authenticationApi = new Lazy<AuthenticationApi>(() =>
        {
            var httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            return new AuthenticationApi(httpClientFactory);
        });
        _serverAuthenticationService = new Lazy<ServerAuthenticationService>(() =>
        {
            var authenticationService = GetAuthenticationService();
            var globalAppSettings = serviceProvider.GetRequiredService<GlobalAppSettings>();
            var secretCipher = serviceProvider.GetRequiredService<ISecretCipher>();
            return new ServerAuthenticationService(authenticationService, globalAppSettings, secretCipher);
        });
        _serverAuthenticationSessionService = new Lazy<ServerAuthenticationSessionService>(() =>
        {
            // GetService is used here rather than GetRequiredService, so a host without a
            // TranslationCache or ITenantAccessor registration passes null instead of failing. The
            // required services throw InvalidOperationException when they are not registered.
            var translationCache = serviceProvider.GetService<TranslationCache>();
            var settingsService = GetSettingsService();
            return new ServerAuthenticationSessionService(
                GetAuthenticationSessionService(),
                translationCache,
                settingsService,
                GetConnectionUrls(),
                serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<ServerAuthenticationSessionService>(),
                GetAccessTokenCache(),
                serviceProvider.GetService<ITenantAccessor>());
        });
        _dataAccessApi = new Lazy<DataAccessApi>(() =>
        {
            var serverAuthenticationService = GetServerAuthenticationService();
            // The HTTP client factory comes from the overridable GetHttpClientFactory, so this is
            // where a subclass's factory reaches DataAccessApi.
            return new DataAccessApi(serverAuthenticationService, GetHttpClientFactory());
        });
        _settingsService = new Lazy<SettingsService>(() =>
        {
            var globalAppSettings = serviceProvider.GetRequiredService<GlobalAppSettings>();
            var timelineService = serviceProvider.GetRequiredService<ITimelineService>();
            var userDatabase = serviceProvider.GetRequiredService<IUserDatabase>();
            var translationCache = serviceProvider.GetService<TranslationCache>();
            var connectionUrls = GetConnectionUrls();
            var secretCipher = serviceProvider.GetRequiredService<ISecretCipher>();
            var webHostConfiguration = serviceProvider.GetRequiredService<WebHostConfiguration>();
            var authenticationSessionService = GetAuthenticationSessionService();
            var httpContextAccessor = serviceProvider.GetRequiredService<IHttpContextAccessor>();
            var dataAccessApi = GetDataAccessApi();
            // Resolving SettingsService also builds, if they do not exist yet, ConnectionUrls,
            // AuthenticationSessionService, AuthenticationApi, DataAccessApi,
            // ServerAuthenticationService, AuthenticationService and AccessTokenCache, all through
            // the Get methods.
            return new SettingsService(dataAccessApi, globalAppSettings, timelineService, userDatabase, translationCache, connectionUrls, secretCipher, webHostConfiguration, authenticationSessionService, httpContextAccessor);
        });
        _garbageCollector = new Lazy<GarbageCollector>(() =>
        {
            return new GarbageCollector(
                serviceProvider.GetRequiredService<GlobalAppSettings>());
        });
        _connectionProvider = new Lazy<ConnectionProvider>(() =>
        {
            // ConnectionProvider receives the Lazy wrappers themselves rather than their values,
            // plus the host's Lazy<ISecretCipher>. Registering it at startup therefore constructs
            // neither GarbageCollector, ConnectionUrls nor the cipher. The host container must
            // have Lazy<ISecretCipher> registered.
            return new ConnectionProvider(_garbageCollector, _connectionUrls, serviceProvider.GetRequiredService<Lazy<ISecretCipher>>());
        });
        _activityReader = new Lazy<ActivityReader>(() =>
        {
            // ActivityReader likewise gets the unevaluated DataAccessApi wrapper, so the
            // authentication chain is built only when the reader first uses it.
            // Lazy<GlobalAppSettings> must be registered in the host container.
            return new ActivityReader(_dataAccessApi, serviceProvider.GetRequiredService<Lazy<GlobalAppSettings>>());
        });
    }

    public AuthenticationService GetAuthenticationService()
    {
        return _authenticationService.Value;
    }

    public AuthenticationSessionService GetAuthenticationSessionService()
    {
        return _authenticationSessionService.Value;
    }

    public AuthenticationApi GetAuthenticationApi()
    {
        return _authenticationApi.Value;
    }

    public ServerAuthenticationService GetServerAuthenticationService()
    {
        return _serverAuthenticationService.Value;
    }

    public ServerAuthenticationSessionService GetServerAuthenticationSessionService()
    {
        return _serverAuthenticationSessionService.Value;
    }

    public SettingsService GetSettingsService()
    {
        return _settingsService.Value;
    }

    public DataAccessApi GetDataAccessApi()
    {
        return _dataAccessApi.Value;
    }

    public GarbageCollector GetGarbageCollector()
    {
        return _garbageCollector.Value;
    }

    public ConnectionProvider GetConnectionProvider()
    {
        return _connectionProvider.Value;
    }

    public ActivityReader GetActivityReader()
    {
        return _activityReader.Value;
    }

    public ConnectionUrls GetConnectionUrls()
    {
        return _connectionUrls.Value;
    }

    public AccessTokenCache GetAccessTokenCache()
    {
        return _accessTokenCache.Value;
    }

    /// <summary>
    /// Returns null in this class; a subclass can override it to supply the Google API client
    /// factory that DataAccessApi receives.
    /// </summary>
    protected virtual Google.Apis.Http.IHttpClientFactory GetHttpClientFactory() => null;
}
