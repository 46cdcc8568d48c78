/*
 * Wires the Google Calendar plugin into the server: it builds a GoogleCalendarServiceProvider and
 * publishes it as the static instance the controller reads. It then registers that provider's
 * connection provider and external activity reader with the host registries.
 */
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using System;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;

namespace ManicTime.Server.Plugins.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    private const string Id = "ManicTime.Server.GoogleCalendar";

    public GoogleCalendarPlugin(
        ConnectionRegistry connectionRegistry,
        TimelineSourceRegistry timelineSourceRegistry,
        IServiceProvider serviceProvider)
    {
        Initialize(connectionRegistry, timelineSourceRegistry, new GoogleCalendarServiceProvider(serviceProvider));
    }

    /// <summary>
    /// This method is public and static so a caller can pass its own provider, such as a subclass.
    /// Instance is assigned first so later lookups see this provider. Calling it again replaces the
    /// provider.
    /// </summary>
    public static void Initialize(
        ConnectionRegistry connectionRegistry,
        TimelineSourceRegistry timelineSourceRegistry,
        GoogleCalendarServiceProvider googleCalendarServiceProvider)
    {
        GoogleCalendarServiceProvider.Instance = googleCalendarServiceProvider;
        connectionRegistry.Register(Id, googleCalendarServiceProvider.GetConnectionProvider());
        timelineSourceRegistry.RegisterExternalSourceActivityReader(SettingsService.TimelineSourceName, googleCalendarServiceProvider.GetActivityReader());
    }
}
