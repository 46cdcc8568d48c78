/*
 * Exposes the plug-in's connection URLs and user-data removal to the host, and removes the
 * plug-in's stored settings. ConnectionProvider resolves its dependencies lazily on first use and
 * forwards RemoveUserDataAsync to GarbageCollector. GarbageCollector opens a settings updater for
 * the given scope, deletes the listed keys and commits them together.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.GoogleCalendar;

public class ConnectionProvider : IConnectionProvider
{
    private readonly Lazy<GarbageCollector> _garbageCollector;
    private readonly Lazy<ConnectionUrls> _connectionUrls;

    public ConnectionProvider(Lazy<GarbageCollector> garbageCollector, Lazy<ConnectionUrls> connectionUrls, Lazy<ISecretCipher> secretCipher)
    {
        _garbageCollector = garbageCollector;
        _connectionUrls = connectionUrls;
    }

    public ConnectionUrls Urls => _connectionUrls.Value;

    public Task RemoveUserDataAsync(int userId, CancellationToken cancellationToken)
        => _garbageCollector.Value.RemoveUserDataAsync(userId, cancellationToken);
}

/// <summary>Removes what the plug-in keeps in the settings.</summary>
public class GarbageCollector
{
    private readonly GlobalAppSettings _globalAppSettings;

    public GarbageCollector(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Clears the user's refresh token and calendar id in the user's scope; timelines are not
    /// touched here.
    /// </summary>
    public Task RemoveUserDataAsync(int userId, CancellationToken cancellationToken)
        => DeleteAsync(new[] { GoogleCalendarSettings.UserScope(userId) }, cancellationToken,
            GoogleCalendarSettings.RefreshTokenKey, GoogleCalendarSettings.CalendarIdKey);

    /// <summary>
    /// Null scopes are passed for the client id and secret, which SettingsService writes through
    /// the global-scope updater.
    /// </summary>
    public Task RemoveConfigurationAsync(CancellationToken cancellationToken)
        => DeleteAsync(null, cancellationToken, GoogleCalendarSettings.ClientIdKey, GoogleCalendarSettings.ClientSecretKey);

    private async Task DeleteAsync(SettingsScope[] scopes, CancellationToken cancellationToken, params string[] keys)
    {
        using var updater = await _globalAppSettings.GetUpdaterAsync(scopes, cancellationToken).ConfigureAwait(false);
        foreach (var key in keys)
        {
            updater.Delete(key);
        }

        // One commit after all the deletes, so the keys are removed together.
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
