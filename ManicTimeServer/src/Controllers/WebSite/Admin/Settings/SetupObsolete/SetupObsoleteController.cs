#region using

using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#endregion


namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete
{
/// <summary>
/// This deprecated controller is only used in old ManicTime web client setup during ManicTime installation process.
/// Newer ManicTime installers no longer use this controller.
/// This controller is kept for backward compatibility with older ManicTime web client configuration pages and will be removed in the future release
/// </summary>
[Route("ui-api/setup-obsolete")]
public class SetupObsoleteController : Controller
{
    /// <summary>
    /// Supplies the token that every action checks, and decides whether the setup is persisted or
    /// only returned.
    /// </summary>
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    /// <summary>
    /// Global settings store, read through snapshots and written through a global-scope updater.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;

    public SetupObsoleteController(IAuthorizationTokenAccessor authorizationTokenAccessor,
                                   GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Returns null, and so an empty response, when no deployment file has been stored yet.
    /// </summary>
    [Authorize]
    [HttpGet("")]
    public object Get(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var deploymentFile = GlobalAppSettingsExtensions.GetDeploymentFile(_globalAppSettings.GetSnapshot());
        if (deploymentFile == null)
            return null;

        // Passwords are prepared with the flag set to true here, while CheckUser and the save path
        // pass false before reusing stored passwords.
        DeploymentFileHelper.PreparePasswords(deploymentFile, true);
        return JsonDeploymentFile.CreateManicTimeSettingsFromJson(deploymentFile);
    }

    /// <summary>
    /// Returns whether the given credentials are accepted by the domain; any failure is reported as
    /// false rather than as an error.
    /// </summary>
    [Authorize]
    [HttpGet("checkUser")]
    public bool CheckUser(string clientUsername, string clientPassword, bool updateClientPassword)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // When settings cannot be modified from the UI, the check is skipped and treated as
        // successful.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return true;

        try
        {
            if (String.IsNullOrEmpty(clientUsername))
                return false;

            var usernameParts = clientUsername.Split('\\');
            if (usernameParts.Length != 2)
            {
                return false;
            }

            // When the password is not being changed, the request value is replaced by the stored
            // server password, or null if no file or server section exists.
            if (!updateClientPassword)
            {
                //Original client password is masked on JS side, so set it to null or get it from server settings
                var snapshot = _globalAppSettings.GetSnapshot();
                var existingDeploymentFile = GlobalAppSettingsExtensions.GetDeploymentFile(snapshot);
                if (existingDeploymentFile != null)
                    DeploymentFileHelper.PreparePasswords(existingDeploymentFile, false);
                clientPassword = existingDeploymentFile?.Server?.Password;
            }
            // The first part names the domain for the context, and the second is the account
            // validated.
            using (var pc = new PrincipalContext(ContextType.Domain, usernameParts[0]))
                return pc.ValidateCredentials(usernameParts[1], clientPassword);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);

            return false;
        }
    }

    /// <summary>
    /// Builds the new setup only from the posted fields, so any setting not posted is not carried
    /// over from the stored file, except the passwords handled in SaveSetupSettingsJsonAsync.
    /// </summary>
    [Authorize]
    [HttpPost("")]
    public async Task<object> Post(
        string licenseType, //trial, license
        string licenseName,
        string licenseKey,
        string serverUrl,
        bool publishTagTimeline,
        bool publishTagTimelineLegacy,
        bool publishComputerUsageTimeline,
        bool publishApplicationsTimeline,
        bool publishDocumentsTimeline,
        bool publishScreenshots,
        string loadTagsFromServerOption, //"skip", "institution", "team", "user"
        string publishInterval,
        bool hideIcon, //privacyAndNotificationsSettings.showtrayicon
        string password, //managementpassword, if preconfigured do not send via UI
        bool allowUserSettingsEdit, //general.allowedit
        bool allowUserOffTheRecord, //trackingsettings.allowoff-the-record
        string dataFolderOption, //program-data, app-data, custom
        string dataFolder, //paths.datadir
        bool checkForNewVersion, //upgradesettings.check
        int awayWhenInactiveFor, //using-computer.away-when-inactive-for
        bool showAwayView, //coming-from-away.notification
        bool enableScreenshots, //screenshotsettings.screenshots-enabled
        bool trackPrivateBrowsing, //off-the-record.track-private-browsing
        bool trackingScheduleEnabled, //appsettings.global.trackingscheduleenabled
        string[] trackingScheduleWeekdays, //appsettings.global.trackingschedule.weekday
        string trackingScheduleFrom, //appsettings.global.trackingschedule.trackingfrom
        string trackingScheduleTo, //appsettings.global.trackingschedule.trackingto
        string applicationTracking, //"all", "only", "except"
        string applicationsList, //processwhitelist, processblackist
        string webSiteTracking, //"all", "only", "except"
        string webSitesList, //websiteswhitelist, websitesblacklist
        string logOnAs, //"computer-user", "custom"
        string clientUsername,
        string clientPassword,
        bool updateClientPassword, //if clientPassword should be updated or kept
        bool updatePassword //if password should be updated or kept
    )
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var result = new ManicTimeSettings();
        var newDeploymentFile = new JsonDeploymentFile();

        // A data folder is written only for the "custom" option with a non-empty path; otherwise
        // Paths is left as constructed.
        if (dataFolderOption == "custom")
        {
            if (!String.IsNullOrEmpty(dataFolder))
                newDeploymentFile.Paths = new PathsSettings { DataDir = dataFolder };
        }

        // Only hiding is written explicitly; when the icon stays visible the default tray setting
        // is kept.
        if (hideIcon)
            newDeploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;

        // Whitespace-only input counts as no management password, so Database keeps its
        // constructed value.
        if (!String.IsNullOrEmpty(password?.Trim()))
        {
            newDeploymentFile.Database = new DatabaseSettings
            {
                Password = password.Trim()
            };
        }

        newDeploymentFile.General.AllowEdit = allowUserSettingsEdit;

        newDeploymentFile.Screenshots.EnableScreenshots = enableScreenshots;

        ParseJsonTrackingLists(newDeploymentFile, applicationTracking, applicationsList, webSiteTracking, webSitesList);

        // Name and key are joined by a newline, so "Name" and "KEY" become "Name\nKEY"; if either
        // is blank, no license is set.
        if (licenseType == "license")
        {
            if (!String.IsNullOrEmpty(licenseKey?.Trim()) &&
                !String.IsNullOrEmpty(licenseName?.Trim()))
            {
                newDeploymentFile.Licensing.License = $"{licenseName.Trim()}\n{licenseKey.Trim()}";
            }
        }
        else
        {
            // Any licenseType other than "license" or "trial" leaves the license unset.
            if (licenseType == "trial")
                newDeploymentFile.Licensing.License = "trial";
        }

        ParseJsonTrackingSchedule(newDeploymentFile, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo);

        newDeploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;
        // The away notification can only be on while the tray icon is shown.
        newDeploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;

        newDeploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;
        newDeploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;

        result.Upgrade = new ManicTimeSettingsUpgrade { Check = checkForNewVersion };
        newDeploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;

        // The server section is created only for a non-blank URL; without it, all publishing, tag,
        // interval and client credential fields are ignored.
        if (!String.IsNullOrEmpty(serverUrl?.Trim()))
        {
            var server = new SettingsServer
            {
                Url = serverUrl.Trim()
            };

            var publishTimelines = new List<SettingsServerTimelineDto>();

            // The tag timeline's Home is "server" unless the legacy option is chosen, in which
            // case Home is left null like the other timelines.
            if (publishTagTimeline)
                publishTimelines.Add(new SettingsServerTimelineDto
                {
                    Home = publishTagTimelineLegacy ? null : "server",
                    SchemaName = "ManicTime/Tags"
                });
            if (publishComputerUsageTimeline)
                publishTimelines.Add(new SettingsServerTimelineDto
                {
                    Home = null,
                    SchemaName = "ManicTime/ComputerUsage"
                });
            if (publishApplicationsTimeline)
                publishTimelines.Add(new SettingsServerTimelineDto
                {
                    Home = null,
                    SchemaName = "ManicTime/Applications"
                });
            if (publishDocumentsTimeline)
                publishTimelines.Add(new SettingsServerTimelineDto
                {
                    Home = null,
                    SchemaName = "ManicTime/Documents"
                });

            // With no timeline selected this is an empty array, not null.
            server.Timelines = publishTimelines.ToArray();
            server.PublishScreenshots = publishScreenshots;

            // A missing or non-numeric interval leaves SyncInterval at its default.
            if (Int32.TryParse(publishInterval, out var syncInterval))
            {
                server.SyncInterval = syncInterval;
            }

            // Every option except "skip", null included, is passed to the mapper.
            if (loadTagsFromServerOption != "skip")
            {
                server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
            }

            // Credentials are stored only for "custom" with a non-blank username; the username is
            // trimmed, but the password is kept exactly as sent.
            if (logOnAs == "custom")
            {
                if (!String.IsNullOrEmpty(clientUsername?.Trim()))
                {
                    server.Username = clientUsername.Trim();
                    server.Password = clientPassword;
                }
            }

            newDeploymentFile.Server = server;
        }

        // CancellationToken.None is passed, so the save is not cancelled when the request is
        // aborted.
        var savedDeploymentFile = await SaveSetupSettingsJsonAsync(newDeploymentFile, updatePassword, updateClientPassword, CancellationToken.None);

        //Create xml     
        string modelSerializedToXml;

        var xmlSerializer = new MemoryXmlSerializer<ManicTimeSettings>();

        // These headers make the browser download the response as ManicTimeSettings.xml.
        Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");
        Response.ContentType = MediaTypes.ApplicationXml;

        // The XML is built from the saved file, after password merging and removal of unauthorized
        // settings, not from the raw input.
        var modelFromJson = JsonDeploymentFile.CreateManicTimeSettingsFromJson(savedDeploymentFile);

        modelSerializedToXml = xmlSerializer.Serialize(modelFromJson, false, true, true);

        // The serialized string is encoded as UTF-8 and returned as a stream for the response
        // body.
        return new MemoryStream(new UTF8Encoding(true).GetBytes(modelSerializedToXml));
    }

    private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        // The stored file is read again here to supply passwords the user chose to keep.
        var existingDeploymentFile = GlobalAppSettingsExtensions.GetDeploymentFile(_globalAppSettings.GetSnapshot());
        if (existingDeploymentFile != null)
            DeploymentFileHelper.PreparePasswords(existingDeploymentFile, false);

        if (updateClientPassword == false)
        {
            if (newDeploymentFile.Server != null)
            {
                // A kept client password is copied only when a username is set, so clearing the
                // username also drops the password.
                newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username) ? null : existingDeploymentFile?.Server?.Password;
            }
        }
        if (updatePassword == false)
        {
            // The database password is taken from the stored file only when the new one is empty.
            if (string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
            {
                newDeploymentFile.Database.Password = existingDeploymentFile?.Database?.Password;
            }
        }

        // Unauthorized settings are removed after merging, so kept passwords pass through the same
        // filter as new input.
        DeploymentFileHelper.RemoveUnauthorizedSettings(newDeploymentFile);

        // Under ModifyNotAllowed nothing is written, but the built file is still returned and
        // exported.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed)) //if it is possible to modify from UI, save it
        {
            using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
            {
                GlobalAppSettingsExtensions.SetDeploymentFile(updater, newDeploymentFile);
                // The commit happens inside the using block, so the updater is disposed only after
                // the write completes.
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        return newDeploymentFile;
    }

    /// <summary>
    /// Splits multi-line text into entries and trims each, and null input gives null. Empty lines
    /// are dropped before trimming, so "a\n  \nb" yields "a", "" and "b".
    /// </summary>
    private string[] SplitTrackingList(string str)
    {
        return str?.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
    }

    private void ParseJsonTrackingSchedule(JsonDeploymentFile jsonDeploymentFile, bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo)
    {
        // If the schedule is disabled or no weekdays are sent, it is left unset.
        if (!trackingScheduleEnabled || trackingScheduleWeekdays == null)
            return;


        // TimeSpan.Parse throws on malformed times, and nothing here catches it, so the request
        // fails.
        var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
        var trackTo = TimeSpan.Parse(trackingScheduleTo);
        jsonDeploymentFile.Tracking.Schedule = new TrackingScheduleDto();
        // Each weekday string is parsed as an integer and gets the same single window. Sending
        // ["1","2"] with "8:05" and "17:00" gives two days, each tracking from "08:05" to "17:00".
        jsonDeploymentFile.Tracking.Schedule.Days = trackingScheduleWeekdays
            .Select(weekday => new Day(int.Parse(weekday), new[] { new TrackingEnabledDto($"{trackFrom:hh\\:mm}", $"{trackTo:hh\\:mm}") }))
            .ToArray();
    }

    private void ParseJsonTrackingLists(JsonDeploymentFile jsonSettings, string application, string processList, string website, string websiteList)
    {
        // A new TrackingLists object, with child processes excluded, is created whenever either
        // mode is not "all"; when both are "all", existing lists are left untouched.
        if (application != "all" || website != "all")
        {
            jsonSettings.Tracking.TrackingLists = new TrackingListsDto
            {
                IncludeChildProcesses = false
            };
        }

        // Only "only" and "except" fill a list. For example, application "all" with website
        // "except" sets just WebsiteBlacklist and leaves the process lists null.
        if (application == "only")
            jsonSettings.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(processList);
        else if (application == "except")
            jsonSettings.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(processList);

        if (website == "only")
            jsonSettings.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(websiteList);
        else if (website == "except")
            jsonSettings.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(websiteList);
    }
}
}
