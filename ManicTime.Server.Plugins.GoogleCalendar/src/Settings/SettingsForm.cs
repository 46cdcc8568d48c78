using System;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.GoogleCalendar.Settings;

/// <summary>A user's settings of the plug-in: the calendar shown as the user's timeline.</summary>
public record SettingsForm(string CalendarId);

/// <summary>The plug-in's settings keys: the OAuth client in the global scope, tokens and calendar in each user's scope.</summary>
public static class GoogleCalendarSettings
{
    public const string ClientIdKey = "googlecalendar.clientId";
    public const string ClientSecretKey = "googlecalendar.clientSecret";
    public const string RefreshTokenKey = "googlecalendar.refreshToken";
    public const string CalendarIdKey = "googlecalendar.calendarId";

    /// <summary>
    /// The scope id is the user id in decimal, so user 42 gives ("User", "42").
    /// </summary>
    public static SettingsScope UserScope(int userId) => new("User", userId.ToString());

    /// <summary>
    /// Each base URL can be replaced through a setting. It must end with a slash, because paths are
    /// resolved relative to it.
    /// </summary>
    public static Uri GetOAuthBaseUrl(this IGlobalAppSettingsSnapshot snapshot)
        => new(snapshot.Get<string>("googlecalendar.oauthBaseUrl") ?? "https://accounts.google.com/");

    public static Uri GetTokenBaseUrl(this IGlobalAppSettingsSnapshot snapshot)
        => new(snapshot.Get<string>("googlecalendar.tokenBaseUrl") ?? "https://oauth2.googleapis.com/");

    public static Uri GetApiBaseUrl(this IGlobalAppSettingsSnapshot snapshot)
        => new(snapshot.Get<string>("googlecalendar.apiBaseUrl") ?? "https://www.googleapis.com/");

    /// <summary>
    /// "primary" is Google's alias for the user's main calendar.
    /// </summary>
    public static string GetCalendarId(this IGlobalAppSettingsSnapshot userSnapshot)
        => userSnapshot.Get<string>(CalendarIdKey) ?? "primary";

    /// <summary>The server's OAuth client, null until it is configured.</summary>
    public static Configuration GetConfiguration(this IGlobalAppSettingsSnapshot snapshot, ISecretCipher secretCipher)
    {
        var clientId = snapshot.Get<string>(ClientIdKey);
        // Null when no client id is stored. The secret is decrypted here, and the redirect URI is
        // added per sign-in.
        return clientId == null ? null : new Configuration(clientId, secretCipher.Decrypt(snapshot.Get<string>(ClientSecretKey)));
    }
}
