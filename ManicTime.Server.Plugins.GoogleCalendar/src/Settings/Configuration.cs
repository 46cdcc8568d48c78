/*
 * Immutable Google OAuth client settings; converted forms leave the redirect URI null.
 */
namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

public record Configuration(string ClientId, string ClientSecret, string? RedirectUri = null)
{
    public static Configuration FromForm(ConfigurationForm form) => new(
        form.ClientId,
        form.ClientSecret);
}
