using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>The tracker's settings in the form of the old ManicTimeSettings.xml.</summary>
public class ManicTimeSettings
{
    /// <summary>
    /// Every section starts null, so code that reads these settings must allow for a section that
    /// was never set.
    /// </summary>
    public LicensingSettings Licensing { get; set; }

    public PathsSettings Paths { get; set; }

    public DatabaseSettings Database { get; set; }

    public GeneralSettings General { get; set; }

    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }

    public ScreenshotsDeploymentSettings Screenshots { get; set; }

    public TrackingSettings Tracking { get; set; }

    public ManicTimeSettingsUpgrade Upgrade { get; set; }

    public SettingsServer Server { get; set; }
}

public class ManicTimeSettingsUpgrade
{
    public bool Check { get; set; }
}

public class PathsSettings
{
    public string DataDir { get; set; }
}

/// <summary>The password that guards the tracker's settings.</summary>
public class DatabaseSettings
{
    public string Password { get; set; }
}

public class GeneralSettings
{
    public bool AllowEdit { get; set; }
}

public class PrivacyAndNotificationsSettings
{
    /// <summary>
    /// This defaults to true, so settings built without setting it still show the tray icon; every
    /// other flag here starts false.
    /// </summary>
    public bool ShowTrayIcon { get; set; } = true;

    public bool ComingFromAwayNotification { get; set; }
}

public class ScreenshotsDeploymentSettings
{
    public bool EnableScreenshots { get; set; }
}

public class TrackingSettings
{
    public int AwayWhenInactiveFor { get; set; }

    public bool TrackPrivateBrowsing { get; set; }

    public bool AllowOffTheRecord { get; set; }

    public TrackingScheduleDto Schedule { get; set; }

    public TrackingListsDto TrackingLists { get; set; }
}

public class AutomaticVersionCheckSettings
{
    public bool Enabled { get; set; }
}

public class SettingsServer
{
    public string Url { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    public SettingsServerTimelineDto[] Timelines { get; set; }

    public bool PublishScreenshots { get; set; }

    public int SyncInterval { get; set; }

    public string ApproveTagsType { get; set; }

    /// <summary>The tracker's name for whose tags it loads: the setup page's "institution", "team" or "user"; null for anything else.</summary>
    public static string ApprovedTagTypeMapper(string option)
    {
        // The match is exact and case-sensitive: "Team" or " team" gives null, just as an unknown
        // option does.
        switch (option)
        {
            case "institution":
                return "Institution";
            case "team":
                return "Team";
            case "user":
                return "User";
            default:
                return null;
        }
    }
}

public class SettingsServerTimelineDto
{
    /// <summary>"server" when the timeline lives on the server; null when the tracker publishes its own.</summary>
    public string Home { get; set; }

    public string SchemaName { get; set; }
}
