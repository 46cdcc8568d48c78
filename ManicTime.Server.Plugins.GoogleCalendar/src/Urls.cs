/*
 * Path segment passed to ConnectionUrls; it matches the controller's route segment.
 */
namespace ManicTime.Server.Plugins.GoogleCalendar;

public class Urls
{
    public const string PluginRoot = "googlecalendar";
}
