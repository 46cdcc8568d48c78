/*
 * Serves the analytics timelines UI endpoints under ui-api/analytics/timelines, returning data per
 * user, timeline or environment and shifting each day window by the configured day start.
 * GetActivities is the main path: it builds a one-day window, checks read access, and takes one of
 * three branches. The branches are computing auto tags from the timelines a rule set references,
 * reading a stored activity report, or asking an external source reader. Each branch's output
 * becomes view models with clipped times, groups and assigned rows. The remaining endpoints edit
 * tags, list, generate, download and delete screenshots, and delete activities, each passing user
 * and access checks to injected services.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AutoTags;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Controllers.Shared;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AutoTags;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.TimelineEntities;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using HashHelper = Oblatix.ManicTime.Shared.HashHelper;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// All actions are relative to this route prefix, and every public action carries its own Authorize
/// attribute.
/// </summary>
[Route("ui-api/analytics/timelines")]
public class TimelinesController : Controller
{
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly IActivityReader _activityReader;
    private readonly IActivityReportDatabase _activityReportDatabase;
    /// <summary>
    /// Used by GetTimelines for the user list and for the static helpers called inside
    /// GetActivities.
    /// </summary>
    private readonly TimelinesViewHelper _timelinesViewHelper;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ErrorHelper _errorHelper;
    private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly ReportService _reportService;
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    private readonly ScreenshotStorageService _screenshotStorageService;
    private readonly TimelineSourceRegistry _timelineSourceRegistry;
    private readonly ActivityService _activityService;
    private readonly IUserAccessor _userAccessor;
    private readonly IQueryEvaluationService _queryEvaluationService;
    private readonly ScreenshotsControllerHelper _screenshotsControllerHelper;
    private readonly TagEditorService _tagEditorService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    /// <summary>
    /// A second injected TimelinesViewHelper, read only by GetTimelinesForEnvironment.
    /// </summary>
    private readonly TimelinesViewHelper _timelineViewHelper;

    /// <summary>
    /// Every dependency is injected and stored as is; the controller keeps no other state between
    /// requests.
    /// </summary>
    public TimelinesController(
        GlobalAppSettings globalAppSettings,
        ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        TimelineServiceHelper timelineServiceHelper,
        IActivityReader activityReader,
        IActivityReportDatabase activityReportDatabase,
        TimelinesViewHelper timelinesViewHelper,
        ErrorHelper errorHelper,
        ScreenshotCaptureFileService screenshotCaptureFileService,
        TimelineHandlerHelper timelineHandlerHelper,
        ReportService reportService,
        ScreenshotsDatabase screenshotsDatabase,
        ScreenshotStorageService screenshotStorageService,
        TimelineSourceRegistry timelineSourceRegistry,
        ActivityService activityService,
        IUserAccessor userAccessor,
        IQueryEvaluationService queryEvaluationService,
        ScreenshotsControllerHelper screenshotsControllerHelper,
        TagEditorService tagEditorService,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        TimelinesViewHelper timelineViewHelper
    )
    {
        _globalAppSettings = globalAppSettings;
        _timelineServiceHelper = timelineServiceHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineService = timelineService;
        _activityReader = activityReader;
        _activityReportDatabase = activityReportDatabase;
        _timelinesViewHelper = timelinesViewHelper;
        _errorHelper = errorHelper;
        _screenshotCaptureFileService = screenshotCaptureFileService;
        _timelineHandlerHelper = timelineHandlerHelper;
        _reportService = reportService;
        _screenshotsDatabase = screenshotsDatabase;
        _screenshotStorageService = screenshotStorageService;
        _timelineSourceRegistry = timelineSourceRegistry;
        _activityService = activityService;
        _userAccessor = userAccessor;
        _queryEvaluationService = queryEvaluationService;
        _screenshotsControllerHelper = screenshotsControllerHelper;
        _tagEditorService = tagEditorService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _timelineViewHelper = timelineViewHelper;
    }

    /// <summary>
    /// Returns the users whose environments hold the requested timeline types, limited by team and
    /// user ids, for the given day.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getTimelines")]
    public async Task<TimelinesResult> GetTimelines(string[] timelineTypes, int? teamId, string[] userIds, string date, CancellationToken cancellationToken)
    {
        // The three false flags are passed through unchanged to the helper.
        var users = await _timelinesViewHelper
            .GetUserEnvironmentsAsync(timelineTypes, teamId, userIds, false, false, false, cancellationToken).ConfigureAwait(false);
        
        // ShiftDayStart goes back with the list so the client uses the same day boundary that
        // GetActivities applies on the server.
        return new TimelinesResult
        {
            Users = await _timelinesViewHelper.FilterOutArchivedUsersWithNoDataAsync(users, date.ToDate().ToDateOnly(), cancellationToken).ConfigureAwait(false),
            ShiftDayStart = _globalAppSettings.GetSnapshot().GetDayStartShift(),
        };
    }

    /// <summary>
    /// Loads one timeline's activities and groups for one shifted day. A non-empty lastChange makes
    /// the stored-report path wait briefly for a newer report. It returns null only when an
    /// external source reader is missing.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getActivities")]
    public async Task<TimelineDetailsViewModel?> GetActivities(string timelineKey, string date, string lastChange, int timezoneOffsetInSeconds, CancellationToken cancellationToken)
    {
        try
        {
            // The snapshot is captured once here and passed into the auto-tag timeline matching
            // lambdas below.
            IGlobalAppSettingsSnapshot snapshot = _globalAppSettings.GetSnapshot();
            // The window is one day from the shifted start: with a four hour shift, a given date
            // covers 04:00 that day up to 04:00 the next day. All returned activity times are
            // clipped into this window.
            DateTime fromTime = date.ToDate().StartDateTime().Add(_globalAppSettings.GetSnapshot().GetDayStartShift()), toTime = fromTime.AddDays(1);

            // The client's offset is passed only to external source readers; stored reports are
            // queried with the plain window.
            TimeSpan timezoneOffset = TimeSpan.FromSeconds(timezoneOffsetInSeconds);
            Timeline? timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);
            // Like every other exception in this block, this NotFoundException is logged by the
            // catch below and then rethrown.
            if (timeline == null)
            {
                throw new NotFoundException("Timeline does not exist: " + timelineKey);
            }

            // True for both tag and auto-tag schemas; the flag is carried into each view model
            // built from stored or auto-tag activities.
            var isTagTimeline = timeline.Schema.Type.Name.IsAnyOf(ChangeLogSchemas.Tag.Type.Name, ChangeLogSchemas.AutoTag.Type.Name);

            // Environment metadata is fetched only when the timeline has an environment id, and it
            // gives the device display name used in the access check.
            TimelineEnvironment? deviceMetadata = timeline.EnvironmentId == null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);
            // Read access is checked against owner, device name and environment before any
            // activity data is read.
            bool hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(deviceMetadata), timeline.EnvironmentId, TimelineAccessType.Read, cancellationToken);
            if (!hasAccess)
            {
                throw new SecurityException("Not allowed.");
            }

            // Each branch below fills or replaces these two lists; the model is built from
            // whatever they hold afterwards.
            var activities = new List<TimelineDetailsActivityViewModel>();
            var groups = new List<TimelineDetailsGroupViewModel>();

            // Auto-tag timelines store no activities of their own; their activities are computed
            // from the activities of the timelines their rules refer to.
            if (timeline.Schema.Type.Name == "ManicTime/AutoTags")
            {
                AutoTagSettings? autoTagSettings = timeline.GetAutoTagSettings();
                // Missing private settings fall back to an empty dictionary, so the client
                // settings always get a non-null private part.
                AutoTagPrivateSettings? privateSettings = timeline.GetAutoTagPrivateSettings() ?? new AutoTagPrivateSettings(new Dictionary<string, string>());
                var clientAutoTagSettings = new AutoTagFactory.ClientAutoTagSettings(autoTagSettings, privateSettings, new AutoTagFactory.AutoTagServiceOptions(false));

                // Only timelines visible to the current user can serve as rule sources, so auto
                // tags never draw on timelines the caller cannot see.
                Timeline[] timelinesVisibleToCurrent = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                // The lambda resolves a rule to a concrete timeline key by matching it against the
                // visible timelines, or returns null when nothing matches.
                var autoTagService = new AutoTagFactory.AutoTagService(clientAutoTagSettings, _queryEvaluationService,
                    (a, timelineKeyMap) => AutoTagTimelineExtensions.MatchTimelineRuleFirstOrDefault(timelinesVisibleToCurrent, a, timelineKeyMap, snapshot)?.TimelineKey);
                // The first visible Tags timeline, if any, is passed to dependency resolution and
                // to auto-tag evaluation; null means none is visible.
                string? tagTimelineKey = timelinesVisibleToCurrent.FirstOrDefault(a => a.Schema.Type.Name == "ManicTime/Tags")?.TimelineKey;
                string[] timelinesVisibleToCurrentKeys = timelinesVisibleToCurrent.Select(a => a.TimelineKey).ToArray();
                var activitiesByTimelineKey = new Dictionary<string, ActivityReportActivity[]>();

                // Collects the keys of the visible timelines the rules depend on, using the same
                // matching lambda as the auto-tag service.
                string[] timelineKeyOfReferences = AutoTagFactory.Helpers.ClientAutoTagSettingsDependenciesHelper.GetTimelinesItDependsOn(
                    clientAutoTagSettings,
                    timelinesVisibleToCurrentKeys,
                    tagTimelineKey,
                    (rule, timelineKeyMap) => AutoTagTimelineExtensions.MatchTimelineRuleFirstOrDefault(timelinesVisibleToCurrent, rule, timelineKeyMap, snapshot)?.TimelineKey);

                // Each dependency is loaded for the same window into activitiesByTimelineKey,
                // keyed by timeline key.
                foreach (string referencedTimelineKey in timelineKeyOfReferences)
                {
                    // Single throws unless exactly one visible timeline has this key.
                    Timeline referencedTimeline = timelinesVisibleToCurrent.Single(a => a.TimelineKey == referencedTimelineKey);
                    // Timelines with a Source come from an external reader; the rest come from the
                    // stored activity report.
                    if (referencedTimeline.Source != null)
                    {
                        IExternalSourceActivityReader? externalSourceActivityReader =
                            _timelineSourceRegistry.GetExternalSourceActivityReader(referencedTimeline.Source.Name);

                        // A missing reader for any referenced source aborts the whole request with
                        // null instead of computing tags from partial data.
                        if (externalSourceActivityReader == null)
                        {
                            ApplicationLog.WriteError(
                                $"ExternalActivitySource does not exists for timeline source {referencedTimeline.Source.Name}");

                            return null;
                        }

                        ExternalSourceActivityReaderResult result = await externalSourceActivityReader
                            .GetActivitiesAsync(referencedTimeline, fromTime, toTime, timezoneOffset, cancellationToken).ConfigureAwait(false);

                        // External groups get GroupId 0 and a '#' prefixed color, and keep the
                        // source's group id as their Key.
                        List<ReportGroup> sourceGroups = result.Groups.Values.Select(a => new ReportGroup
                        {
                            GroupId = 0,
                            Name = a.Name,
                            Color = "#" + a.Color,
                            TimelineKey = referencedTimeline.TimelineKey,
                            Key = a.GroupId,
                        }).ToList();

                        // Every external activity is attached to the first group, or to none when
                        // the source returned no groups, and its times are clipped to the window.
                        ActivityReportActivity[] sourceActivities = result.Activities.Values.Select(a => new ActivityReportActivity
                            {
                                ActivityId = 0,
                                TimelineKey = referencedTimeline.TimelineKey,
                                TimelinePublishKey = referencedTimeline.PublishKey,
                                Name = a.Name ?? a.Description, // name is optional, fallback to description
                                GroupId = 0,
                                Group = sourceGroups.FirstOrDefault(),
                                StartTime = a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                                EndTime = a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime,
                            }).ToArray();

                        // Dictionary.Add throws on a repeated key, so each referenced key must
                        // occur only once in timelineKeyOfReferences.
                        activitiesByTimelineKey.Add(referencedTimeline.TimelineKey, sourceActivities);
                    }
                    else
                    {
                        // A stored timeline contributes only when its report exists; with no
                        // report it gets no entry in the dictionary at all.
                        Report? report = await _activityReportDatabase.EntityReportDatabase
                            .GetReportAsync(referencedTimeline.PublishKey, cancellationToken);
                        
                        if (report != null)
                        {
                            // Reads the referenced timeline's activities for the same shifted
                            // window used everywhere else in this method.
                            var query = new GetActivitiesQuery.General(
                                timelineKeys: new[] { referencedTimeline.TimelineKey }, 
                                fromTime: fromTime, 
                                toTime: toTime);

                            ActivityReportActivity[] all = await _activityReader
                                .GetAsync(query, cancellationToken)
                                .ToArrayAsync(cancellationToken)
                                .ConfigureAwait(false);

                            activitiesByTimelineKey.Add(referencedTimeline.TimelineKey, all);
                        }
                    }
                }
                // Flattens the per-timeline activities into the source form the auto-tag service
                // evaluates.
                AutoTagSourceActivity[] autoTagSourceActivities = AutoTagFactory.Helpers.AutoTagActivityHelper.CreateAutoTagSourceActivities(activitiesByTimelineKey);
                // Evaluates the rules over the collected activities and produces tag activities,
                // linked to the Tags timeline key when one was found.
                ActivityReportActivity[] autoTagActivities = autoTagService.GetActivities<ActivityReportActivity>(autoTagSourceActivities, tagTimelineKey);

                // Computed tags may extend past the window, so they are clipped again and then
                // sorted by start time.
                activities.AddRange(autoTagActivities.Select(a => new TimelineDetailsActivityViewModel(
                        a,
                        a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                        a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime,
                        isTagTimeline))
                    .OrderBy(a => a.StartTime)
                    .ToArray());
                // Groups are derived from the computed tag activities, which decides between tag
                // combination and plain group entries.
                groups.AddRange(CreateGroups(autoTagActivities));
            }
            else if (timeline.Source == null)
            {
                // Plain stored timeline path.
                Report? report;
                // Without lastChange the current report is read at once. With it, the call waits
                // up to five seconds for the report identified by that change sequence, so a
                // client that just edited sees its own change.
                if (string.IsNullOrWhiteSpace(lastChange))
                {
                    report = await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);
                }
                else
                {
                    report = await _reportService.WaitForReportAsync("Activity", timeline.PublishKey, RandomSequence.Parse(lastChange), TimeSpan.FromSeconds(5), cancellationToken);
                }

                // Stays empty when no report exists, and the result is then a model with no
                // activities or groups.
                ActivityReportActivity[] all = Array.Empty<ActivityReportActivity>();
                if (report != null)
                {
                    var query = new GetActivitiesQuery.General(
                        timelineKeys: new[] { timeline.TimelineKey }, 
                        fromTime: fromTime, 
                        toTime: toTime);

                    all = await _activityReader
                        .GetAsync(query, cancellationToken)
                        .ToArrayAsync(cancellationToken)
                        .ConfigureAwait(false);
                }

                // IsActive != false counts null as active. Min and Max over an empty sequence of
                // nullable values give null, so both bounds are null when nothing is active.
                DateTimeOffset? firstActive = all.Where(a => a.IsActive != false).Min(a => (DateTimeOffset?)a.StartTime);
                DateTimeOffset? lastActive = all.Where(a => a.IsActive != false).Max(a => (DateTimeOffset?)a.EndTime);

                // Active activities are always kept. Inactive ones are kept only if they overlap
                // the span from the first active start to the last active end. With activity at
                // 09:00 to 10:00 and 14:00 to 15:00, an inactive stretch from 11:00 to 12:00 stays
                // and one from 07:00 to 08:00 is dropped. With null bounds the comparisons are
                // false, so every inactive activity is dropped.
                activities = all.Where(a => a.IsActive != false || a.EndTime > firstActive && a.StartTime < lastActive).Select(a => new TimelineDetailsActivityViewModel(
                            a,
                            a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                            a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime,
                            isTagTimeline)
                ).OrderBy(a => a.StartTime).ToList();
                // Groups come from all activities read, including the inactive ones filtered out
                // above.
                groups.AddRange(CreateGroups(all));
            }
            else
            {
                // The timeline itself has an external source, so its activities come straight from
                // the source's reader.
                IExternalSourceActivityReader? externalSourceActivityReader =
                    _timelineSourceRegistry.GetExternalSourceActivityReader(timeline.Source.Name);
                
                // A source name with no registered reader is logged and answered with null, not
                // with an exception.
                if (externalSourceActivityReader == null)
                {
                    ApplicationLog.WriteError($"ExternalActivitySource does not exists for timeline source {timeline.Source.Name}");
                    return null;
                }

                ExternalSourceActivityReaderResult result = await externalSourceActivityReader.GetActivitiesAsync(timeline, fromTime, toTime, timezoneOffset, cancellationToken).ConfigureAwait(false);
                // External activities are never flagged as tag activities. They are not re-sorted
                // here, so their order is the reader's order.
                activities = result.Activities.Values.Select(a => new TimelineDetailsActivityViewModel(
                    a,
                    a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                    a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime,
                    isTagTimeline: false)).ToList();
                // These groups keep the source's own group ids, unlike the referenced-source
                // groups in the auto-tag branch, which use 0.
                groups = result.Groups.Values.Select(a => new TimelineDetailsGroupViewModel
                {
                    GroupId = a.GroupId,
                    DisplayName = a.Name,
                    Color = "#" + a.Color
                }).ToList();
            }

            // The type display name is worked out by TimelinesViewHelper from the timeline, next
            // to the raw schema type name.
            var model = new TimelineDetailsViewModel
            {
                TimelineKey = timeline.TimelineKey,
                TimelineTypeName = timeline.Schema.Type.Name,
                TimelineTypeDisplayName = TimelinesViewHelper.GetTimelineTypeName(timeline),
                Activities = activities.ToArray(),
                Groups = groups.ToArray(),
            };


            // Row assignment runs only when there is at least one activity.
            if (model.Activities.Any())
            {
                TimelinesViewHelper.AssignActivityRows(model.Activities);
            }

            return model;
        }

        catch (Exception ex) when(!ex.IsCancelledBy(cancellationToken))
        {
            // Every failure except cancellation by this request's token is logged with timeline
            // context; the bare throw keeps the original stack trace.
            ApplicationLog.WriteError(
                await _errorHelper.CreateTimelineErrorMessageAsync(ex, timelineKey, cancellationToken));
            throw;
        }
    }

    /// <summary>
    /// A userId of 0 means the caller; any other value is passed through to the tag editor service,
    /// as in the tag endpoints that follow.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("tagEditorTags")]
    public async Task<ActionResult<TagEditorModel>> GetTagEditorTags(int userId, CancellationToken cancellationToken)
    {
        return
            await _tagEditorService.GetTagEditorTags(userId == 0 ? _userAccessor.User.UserId : userId, cancellationToken);
    }

    /// <summary>
    /// Deletes a tag combination by its group list id for the chosen user.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("deleteTagCombination")]
    public async Task DeleteTagCombination(int groupListId, int userId, CancellationToken cancellationToken) =>
        await _tagEditorService.DeleteTagCombination(groupListId, userId == 0 ? _userAccessor.User.UserId : userId,
            cancellationToken);

    /// <summary>
    /// Deletes a single tag by its group id for the chosen user.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("deleteTag")]
    public async Task DeleteTag(int groupId, int userId, CancellationToken cancellationToken) =>
        await _tagEditorService.DeleteTag(groupId, userId == 0 ? _userAccessor.User.UserId : userId, cancellationToken);

    /// <summary>
    /// Renames a tag combination to newName for the chosen user.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("renameTagCombination")]
    public async Task RenameTagCombination(int groupListId, string newName, int userId, CancellationToken cancellationToken) =>
        await _tagEditorService.RenameTagCombination(groupListId, newName,
            userId == 0 ? _userAccessor.User.UserId : userId, cancellationToken);

    /// <summary>
    /// Renames a single tag to newName for the chosen user.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("renameTag")]
    public async Task RenameTag(int groupId, string newName, int userId, CancellationToken cancellationToken) =>
        await _tagEditorService.RenameTag(groupId, newName, userId == 0 ? _userAccessor.User.UserId : userId,
            cancellationToken);

    /// <summary>
    /// Returns null when the environment is missing or has no owner. It also returns null when the
    /// owner is someone else and the caller's token lacks ViewTimelines, so the client cannot tell
    /// these cases apart.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getTimelinesForEnvironment")]
    public async Task<PersonalTimelinesResult?> GetTimelinesForEnvironment(string environmentId,
        CancellationToken cancellationToken)
    {
        TimelineEnvironment? 
            environment = await _timelineEnvironmentDatabase.GetAsync(environmentId, cancellationToken);
        
        if (environment == null || environment.OwnerId is null)
            return null;
        
        // The owner can always view their own environment; viewing anyone else's needs the
        // ViewTimelines operation on the token.
        if (environment.OwnerId != _userAccessor.User.UserId && !_authorizationTokenAccessor.Token.IsAuthorized(
                Operation.ViewTimelines))
            return null;
        
        // The owner's id goes to the view helper as a string, together with the current day start
        // shift.
        return await _timelineViewHelper.GetPersonalTimelineResultAsync(environment.OwnerId.ToString(), false,
                _globalAppSettings.GetSnapshot().GetDayStartShift(),
                cancellationToken);
    }

    /// <summary>
    /// Builds one group entry per activity, without removing repeats. The first activity decides
    /// the mode: if it has a GroupList, tag combinations are used, otherwise plain groups.
    /// </summary>
    private TimelineDetailsGroupViewModel[] CreateGroups(ActivityReportActivity[] activities)
    {
        // An empty array gives no groups, which also keeps First() below from throwing.
        if (activities.FirstOrDefault() == null)
        {
            return Array.Empty<TimelineDetailsGroupViewModel>();
        }

        // In tag combination mode, activities without a GroupList are skipped even if they have a
        // plain Group.
        if (activities.First().GroupList != null)
        {
            return activities
                .Where(c => c.GroupList != null)
                .Select(
                    f => new TimelineDetailsGroupViewModel
                    {
                        Key = f.GroupList!.Key,
                        ReportGroupType = f.GroupList.ReportGroupType,
                        GroupId = f.GroupListId!.ToString()!,
                        DisplayName = f.GroupList.Name.GetTagCombinationDisplayName(),
                        IsBillable = f.GroupList.Name.IsBillable(),
                        Color = "#" + TagUtil.GetColor(f
                                .GroupList
                                .Color,
                            f.GroupList.Groups,
                            d => d.Color,
                            e => e.SkipColor),
                        IconHash = f
                            .GroupList
                            .Color
                    })
                .ToArray();
        }
        
        // Plain group mode skips activities without a Group.
        return activities
            .Where(g => g.Group != null)
            .Select(i => new TimelineDetailsGroupViewModel
            {
                Key = i.Group!.Key,
                ReportGroupType = i.Group.ReportGroupType,
                GroupId = i.GroupId.ToString()!,
                DisplayName = i.Group!.Name,
                Color = "#" + i.Group.Color,
                IconHash = i.Group.Icon16 == null ? i.Group.Color : HashHelper.GetIconHash(i.Group.Icon16)
            })
            .ToArray();
    }

    /// <summary>
    /// Lists an environment's screenshots between two JSON timestamps, optionally only those
    /// updated after updatedAfterTimestamp.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getScreenshotsForDay")]
    public async Task<ActionResult<ScreenshotListModel>> GetScreenshotsForDay(string environmentId, long from, long to,
        int offset, string updatedAfterTimestamp, CancellationToken cancellationToken)
    {
        // A bound of 0 means no bound on that side, and offset sets the time zone offset used for
        // each converted timestamp.
        DateTimeOffset? toTime = to == 0 ? null : JsonHelper.FromJsonDateTime(to, offset);
        DateTimeOffset? fromTime = from == 0 ? null : JsonHelper.FromJsonDateTime(from, offset);
        ScreenshotHelperResult result = await _screenshotsControllerHelper.GetScreenshots(fromTime, toTime,
            environmentId, updatedAfterTimestamp, cancellationToken);

        // An error is returned only when it has both a message and a status code; otherwise
        // Document is taken as present.
        if (!string.IsNullOrEmpty(result.Error?.ErrorMessage) && result.Error.StatusCode.HasValue)
        {
            return StatusCode(result.Error.StatusCode.Value, result.Error.ErrorMessage);
        }

        // When Updates is set, Item2 holds the screenshot diffs, which are mapped to screenshot
        // models, and Item1 is passed on as the updated-after timestamp.
        return 
            ScreenshotListModel.CreateListScreenshots(
                result.Document!, 
                result.Updates == null
                    ? null
                    : result.Updates.Value.Item2.Select(CreateScreenshotResource).ToArray(),
                result.Updates?.Item1);
               
    }
    
    /// <summary>
    /// Generates thumbnails for a comma-separated list of screenshot urls and returns the resulting
    /// screenshot entries.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("generateThumbnails")]
    public async Task<ActionResult<ScreenshotListModel>> GenerateThumbnails(string urls, string environmentId,
        CancellationToken cancellationToken)
    {
        var diff = new List<ScreenshotListUpdateDiff>();

        cancellationToken.ThrowIfCancellationRequested();

        // Empty entries such as those from a trailing comma are skipped.
        foreach (string url in urls.Split(",", StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the file name without any query string is parsed, and of the parsed values only
            // the capture time is used afterwards. The first name that fails to parse ends the
            // request with 400.
            if (!CaptureFileHelper.TryParseFileName(
                    Path.GetFileName(url.Split('?')[0]),
                    out DateTimeOffset time,
                    out int? width,
                    out int? height,
                    out long? fileSize,
                    out bool? appChanged,
                    out _,
                    out bool hasMaxSize))
            {
                return StatusCode(400, "Invalid resource.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Thumbnails are generated one at a time, and the first failing result ends the
            // request with its status code.
            ScreenshotHelperResult result =
                await _screenshotsControllerHelper.GenerateThumbnail(environmentId, time, cancellationToken);
            
            if (!string.IsNullOrEmpty(result.Error?.ErrorMessage) && result.Error.StatusCode.HasValue)
            {
                return StatusCode(result.Error.StatusCode.Value, result.Error.ErrorMessage);
            }

            // Cancellation is checked between the parse, the generation and the collection of each
            // url.
            cancellationToken.ThrowIfCancellationRequested();

            // The updates from each generation are added in url order.
            diff.AddRange(result.Updates?.Item2!);
        }

        cancellationToken.ThrowIfCancellationRequested();
        
        return CreateGenerateThumbnails(
            environmentId, diff.Select(CreateScreenshotResource).ToArray());
    }

    /// <summary>
    /// Used by GenerateThumbnails with no timestamp, so the resulting list carries null as its
    /// updated-after value.
    /// </summary>
    private static ScreenshotListModel CreateGenerateThumbnails(string environmentId, ScreenshotModel[] screenshots, string? updatedAfterTimestamp = null)
    {
        return new (environmentId, screenshots, updatedAfterTimestamp);
    }

    /// <summary>
    /// Converts a storage diff into the model the UI shows: taken time, size class, app-changed
    /// flag, urls and offset.
    /// </summary>
    private static ScreenshotModel CreateScreenshotResource(ScreenshotListUpdateDiff diff)
    {
        DateTime time = diff.Key.Time.DateTime;
        // A size model is made only when both width and height are known.
        ScreenshotSizeModel? screenshotSize = diff.Key.Width == null || diff.Key.Height == null ? null : ScreenshotSizeModel.GetScreenshotSize(diff.Key.Width.Value, diff.Key.Height.Value);

        // An unknown application-changed flag counts as false. Offset.Hours keeps only whole
        // hours, so a +05:30 offset is sent as 5.
        return new ScreenshotModel(time, screenshotSize, diff.Key.ApplicationChanged ?? false,
            diff.ScreenshotFileUrl, diff.ThumbnailUrl, diff.Key.Time.Offset.Hours);
    }

    /// <summary>
    /// Deletes one screenshot after a fixed order of checks: screenshots enabled (400), environment
    /// exists (404), environment has an owner (500), caller has access (403), screenshot document
    /// exists (404).
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("deleteScreenshot")]
    public async Task<IActionResult> DeleteScreenshot([FromBody] DeleteThumbnailViewModel requestData,
        CancellationToken cancellationToken)
    {
        ScreenshotsSettings screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
        if (!screenshotsSettings.Enabled)
        {
            return StatusCode(400, "Screenshots disabled.");
        }

        // Looked up by the environment id from the request body.
        TimelineEnvironment environment =
            await _timelineEnvironmentDatabase.GetAsync(requestData.EnvironmentId, cancellationToken);
        if (environment == null)
        {
            return new StatusCodeResult(404);
        }

        if (environment.OwnerId == null)
        {
            return StatusCode(500);
        }

        int userId = environment.OwnerId.Value;
        // Deleting from one's own environment needs Edit access; deleting from another user's
        // needs EditOther.
        if (!await _timelineServiceHelper.HasAccessToTimelineAsync(userId, environment.Environment.DeviceName, environment.Environment.EnvironmentId,
                userId == _userAccessor.User.UserId ? TimelineAccessType.Edit : TimelineAccessType.EditOther, cancellationToken))
        {
            return new StatusCodeResult(403);
        }

        // The screenshot document, looked up by owner and environment, provides the storage id the
        // capture file is built with.
        ScreenshotDocument? document = await _screenshotsDatabase.GetAsync(userId.ToString(), environment.Environment.EnvironmentId, cancellationToken);
        if (document == null)
        {
            return new StatusCodeResult(404);
        }

        // The query string is dropped before the file name is parsed.
        string path = requestData.Image.Split('?')[0];
        CaptureFile? captureFile = ParseScreenshotFromParameters(path, userId, document.StorageId);
        if (captureFile == null)
        {
            // An image name that cannot be parsed is reported as a validation error that contains
            // both the raw value and the stripped path.
            throw new OperationValidationException($"Failed to parse screenshot name '{requestData.Image} or {path}'");
        }

        // The deletion is recorded with the Other reason, while range deletions use Edit.
        await _screenshotCaptureFileService.DeleteCaptureFileAsync(captureFile, ScreenshotDeleteReason.Other,
            cancellationToken);

        return new StatusCodeResult(200);
    }

    /// <summary>
    /// Deletes the screenshots inside the selected time ranges for each timeline key, each key
    /// passing the same access choice as single deletes.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("deleteScreenshotsInRange")]
    public async Task<IActionResult> DeleteScreenshotsInRange([FromBody] DeleteInRangeDto deleteScreenshotsDto,
        CancellationToken cancellationToken)
    {
        ScreenshotsSettings screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
        if (!screenshotsSettings.Enabled)
        {
            return StatusCode(400, "Screenshots disabled.");
        }

        // A null key list throws instead of returning a status code.
        if (deleteScreenshotsDto.TimelineKeys == null)
            throw new ArgumentNullException(nameof(deleteScreenshotsDto.TimelineKeys));

        foreach (string key in deleteScreenshotsDto.TimelineKeys)
        {
            // The looked-up timeline may be null, and the null-conditional owner check below then
            // picks EditOther.
            Timeline requestedTimeline = await _timelineService.GetTimelineAsync(key, cancellationToken);

            GetTimelineResult timeline = await _timelineHandlerHelper.GetTimelineAsync(requestedTimeline, requestedTimeline?.OwnerId == _userAccessor.User.UserId
                    ? TimelineAccessType.Edit
                    : TimelineAccessType.EditOther, false,
                cancellationToken);

            // Screenshots are looked up under the timeline owner's id, not the caller's.
            int userId = timeline.Owner.UserId;

            ScreenshotDocument? document = await _screenshotsDatabase.GetAsync(userId.ToString(), timeline.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);
            // A missing document stops the loop with 404, after the screenshots for earlier keys
            // have already been deleted.
            if (document == null)
            {
                return new StatusCodeResult(404);
            }

            // The same selections apply to every timeline key in the request.
            await DeleteScreenshotsAsync(userId, document.StorageId,
                    deleteScreenshotsDto.Selections!, cancellationToken)
                .ConfigureAwait(false);
        }

        return new StatusCodeResult(200);
    }

    /// <summary>
    /// Deletes activities in the selected ranges from exactly one timeline and returns that
    /// timeline's latest change id so the client can wait for the update.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("deleteForTimeline")]
    public async Task<TimelineLastChangeViewModel[]> DeleteForTimelineAsync(
        [FromBody] DeleteInRangeDto deleteTimelineActivitiesDto, CancellationToken cancellationToken)
    {
        if (deleteTimelineActivitiesDto.TimelineKeys == null)
            throw new ArgumentNullException(nameof(deleteTimelineActivitiesDto.TimelineKeys));

        // Single throws unless the request holds exactly one timeline key.
        Timeline requestedTimeline = await _timelineService.GetTimelineAsync(deleteTimelineActivitiesDto.TimelineKeys.Single(), cancellationToken);

        // Own timelines need Edit access and other users' timelines need EditOther, as in the
        // screenshot deletes.
        GetTimelineResult timeline = await _timelineHandlerHelper.GetTimelineAsync(requestedTimeline,
            requestedTimeline?.OwnerId == _userAccessor.User.UserId ? TimelineAccessType.Edit : TimelineAccessType.EditOther, false,
            cancellationToken);

        if (timeline == null)
        {
            throw new OperationValidationException(
                $"Failed to get timeline with key {string.Join(", ", deleteTimelineActivitiesDto.TimelineKeys)}");
        }

        // Each selection is converted from JSON timestamps to a second-precision interval before
        // deletion.
        Tuple<Timeline, Change[]> changes = await _activityService.DeleteActivitiesAsync(timeline.Timeline, deleteTimelineActivitiesDto.Selections
            .Select(a => Interval.Create(
                (DateTimeSeconds)JsonHelper.FromJsonDateTime(a.Start),
                (DateTimeSeconds)JsonHelper.FromJsonDateTime(a.End)))
            .ToArray(), cancellationToken);

        // The id of the last returned change is formatted for the client, which can pass it back
        // as lastChange; Last throws if no changes came back.
        return new[]
        {
            new TimelineLastChangeViewModel(changes.Item1.TimelineKey, changes.Item2.Last().ChangeId.Format())
        };
    }

    /// <summary>
    /// Downloads one screenshot as an attachment named by fileName, with the image looked up by the
    /// url's file name.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("download")]
    public async Task<IActionResult> Get(string url, string environmentId, string fileName,
        CancellationToken cancellationToken)
    {
        ScreenshotHelperImageStreamResult result = await _screenshotsControllerHelper.GetImageStream(environmentId, Path.GetFileName(url.Split('?')[0]), 
            cancellationToken);
        
        // The same error rule as the other screenshot endpoints applies: a message and a status
        // code together.
        if (!string.IsNullOrEmpty(result.Error?.ErrorMessage) && result.Error.StatusCode.HasValue)
        {
            return StatusCode(result.Error.StatusCode.Value, result.Error.ErrorMessage);
        }
        
        // No error but no stream is answered with 404.
        if(result.ImageStream == null)
        {
            return NotFound();
        }
        // The attachment disposition makes browsers save the file under fileName instead of
        // showing it.
        var contentDisposition = new ContentDispositionHeaderValue("attachment");
        contentDisposition.SetHttpFileName(fileName);
        Response.Headers.Add("Content-Disposition", contentDisposition.ToString());
        // The content type is built from the extension the helper found, such as image/ followed
        // by that extension.
        return File(
            result.ImageStream.ToArray(),
            "image/" + result.Extension);
    }

    /// <summary>
    /// Returns null when the file name does not follow the capture-file naming; otherwise the
    /// storage service builds a CaptureFile from the parsed parts.
    /// </summary>
    private CaptureFile? ParseScreenshotFromParameters(string path, int userId, string storageId)
    {
        string fileName = Path.GetFileName(path);
        if (!CaptureFileHelper.TryParseFileName(fileName, out DateTimeOffset time, out int? width, out int? height, out long? fileSize, out bool? appChanged, out string? extension, out bool hasMaxSize))
        {
            return null;
        }

        return _screenshotStorageService.CreateCaptureFile(userId, storageId, time, width, height, fileSize, appChanged, extension);
    }

    /// <summary>
    /// First collects the files for every selection, then deletes them, so a failed range lookup
    /// throws before this call deletes anything.
    /// </summary>
    private async Task DeleteScreenshotsAsync(int? userId, string storageId, Interval<long>[] selections,
        CancellationToken cancellationToken)
    {
        var files = new List<CaptureFile>();
        foreach (Interval<long> interval in selections)
        {
            // Each selection's bounds are JSON timestamps converted to DateTime.
            DateTime from = JsonHelper.FromJsonDateTime(interval.Start);
            DateTime to = JsonHelper.FromJsonDateTime(interval.End);

            // Files are requested in taken-time order; a null result is treated as a failure, not
            // as an empty range.
            CaptureFile[]? inRange = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(userId, storageId,
                from, to, CaptureFileOrder.TakenTime, cancellationToken);
            if (inRange == null)
            {
                throw new OperationValidationException($"Failed to get screenshots between {from} and {to}");
            }

            files.AddRange(inRange);
        }

        // Overlapping selections can list the same screenshot more than once, since files are
        // appended without removing repeats.
        foreach (CaptureFile screenshot in files)
        {
            // Each file is deleted with the Edit reason, one after another.
            await _screenshotCaptureFileService.DeleteCaptureFileAsync(screenshot, ScreenshotDeleteReason.Edit,
                cancellationToken);
        }
    }
}
