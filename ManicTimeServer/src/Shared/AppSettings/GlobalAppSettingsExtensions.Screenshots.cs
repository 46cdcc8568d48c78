/*
 * Screenshots are on unless "screenshots.enabled" is stored as false.
 */
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static partial class GlobalAppSettingsExtensions
{
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot)
        => new(snapshot.Get<bool?>("screenshots.enabled") ?? true);
}
