/*
 * Reads general settings: the authentication type, with a per-OS default; demo mode, off unless
 * set; and the day start shift, zero unless set.
 */
using System;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static partial class GlobalAppSettingsExtensions
{
    /// <summary>"Windows", "ManicTime" or "OpenIdConnect"; unset means Windows on Windows and ManicTime elsewhere.</summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<string>("web.authentication.type") ?? (OperatingSystem.IsWindows() ? "Windows" : "ManicTime");

    public static string GetAuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.AuthenticationType();

    /// <summary>
    /// A missing key gives false through Get's default.
    /// </summary>
    public static bool DemoEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("demo.enabled");

    public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<TimeSpan?>("general.dayStartShift") ?? TimeSpan.Zero;
}
