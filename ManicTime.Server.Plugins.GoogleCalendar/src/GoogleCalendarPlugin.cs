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
        ConnectionRegistry pluginAppRegistry,
        TimelineSourceRegistry timelineSourceRegistry,
        IServiceProvider serviceProvider)
    {
        Initialize(pluginAppRegistry, timelineSourceRegistry, new GoogleCalendarServiceProvider(serviceProvider));
    }

    public static void Initialize(
        ConnectionRegistry pluginAppRegistry,
        TimelineSourceRegistry timelineSourceRegistry,
        GoogleCalendarServiceProvider googleCalendarServiceProvider)
    {
        GoogleCalendarServiceProvider.Instance = googleCalendarServiceProvider;
        pluginAppRegistry.Register(Id, googleCalendarServiceProvider.GetConnectionProvider());
        timelineSourceRegistry.RegisterExternalSourceActivityReader(SettingsService.TimelineSourceName, googleCalendarServiceProvider.GetActivityReader());
    }
}
