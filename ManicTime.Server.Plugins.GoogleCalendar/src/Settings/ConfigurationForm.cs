/*
 * Client ID and secret as posted by the configuration form.
 */
namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

public record ConfigurationForm(
    string ClientId,
    string ClientSecret);
