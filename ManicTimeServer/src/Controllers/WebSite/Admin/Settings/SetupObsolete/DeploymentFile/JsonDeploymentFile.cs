/*
 * Holds the tracker deployment settings as the server stores them, and maps them onto the
 * ManicTimeSettings shape. Most sections start as empty objects, so a stored file that lacks them
 * still yields settings; Paths and Server start null. PasswordsEncrypted tells
 * DeploymentFileHelper whether the password fields still hold stored ciphertext.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>The tracker deployment file as the server keeps it; its sections are there from the start.</summary>
public class JsonDeploymentFile
{
    public PathsSettings Paths { get; set; }

    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; } = new();

    public DatabaseSettings Database { get; set; } = new();

    public GeneralSettings General { get; set; } = new();

    public ScreenshotsDeploymentSettings Screenshots { get; set; } = new();

    public LicensingSettings Licensing { get; set; } = new();

    public TrackingSettings Tracking { get; set; } = new();

    public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; } = new();

    public SettingsServer Server { get; set; }

    /// <summary>True while the passwords are as stored: encrypted.</summary>
    internal bool PasswordsEncrypted { get; set; }

    /// <summary>
    /// AutomaticVersionCheck becomes Upgrade, keeping only its Enabled flag as Check; a null
    /// section gives a null Upgrade. Every other section is assigned as it stands.
    /// </summary>
    public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile file)
    {
        return new ManicTimeSettings
        {
            Licensing = file.Licensing,
            Paths = file.Paths,
            Database = file.Database,
            General = file.General,
            PrivacyAndNotifications = file.PrivacyAndNotifications,
            Screenshots = file.Screenshots,
            Tracking = file.Tracking,
            Upgrade = file.AutomaticVersionCheck == null ? null : new ManicTimeSettingsUpgrade { Check = file.AutomaticVersionCheck.Enabled },
            Server = file.Server
        };
    }
}
