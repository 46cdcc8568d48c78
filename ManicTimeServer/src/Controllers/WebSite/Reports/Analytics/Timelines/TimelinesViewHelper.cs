/*
 * Gathers what the timeline pages show: the users to list, each user's devices (environments) with
 * the timelines the signed-in user may see, and rows for a day's activities.
 * GetUserEnvironmentsAsync and GetPersonalTimelineResultAsync both load timelines, then group them
 * per environment through CreateEnvironments. CreateEnvironments uses one Devices snapshot of
 * environments and screenshot storages read per call. FilterOutArchivedUsersWithNoDataAsync trims
 * the result of GetUserEnvironmentsAsync, and AssignActivityRows lays out activities once their
 * view models are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>Users with their devices and the timelines the signed-in user may see, and the rows of a day's activities.</summary>
public class TimelinesViewHelper
{
    private readonly ITimelineService _timelineService;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserAccessor _userAccessor;
    private readonly IActivityReader _activityReader;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ScreenshotsDatabase _screenshotsDatabase;

    public TimelinesViewHelper(
        ITimelineService timelineService,
        TimelineServiceHelper timelineServiceHelper,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase,
        IUserAccessor userAccessor,
        IActivityReader activityReader,
        GlobalAppSettings globalAppSettings,
        ScreenshotsDatabase screenshotsDatabase)
    {
        _timelineService = timelineService;
        _timelineServiceHelper = timelineServiceHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _userAccessor = userAccessor;
        _activityReader = activityReader;
        _globalAppSettings = globalAppSettings;
        _screenshotsDatabase = screenshotsDatabase;
    }

    /// <summary>The users (of the team, or with those ids) with the visible timelines of the types; all types when none are given.</summary>
    public async Task<UserEnvironmentsViewModel[]> GetUserEnvironmentsAsync(string[] timelineTypes, int? teamId, string[] userIds,
        bool onlyCurrentUser, bool includeUsersWithoutTimelines, bool includeDeletedUsers, CancellationToken cancellationToken)
    {
        // Deleted users are read only when includeDeletedUsers is set. The filters below only
        // narrow the sequence, and they run when the final ToArray enumerates it.
        IEnumerable<ServerUser> users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = includeDeletedUsers }, cancellationToken).ConfigureAwait(false);
        if (onlyCurrentUser)
        {
            // The current user is read inside the lambda, so it is taken when the sequence is
            // enumerated.
            users = users.Where(u => u.UserId == _userAccessor.User.UserId);
        }

        if (teamId != null)
        {
            // All teams are loaded to find this one. An unknown team id throws NotFoundException
            // before any timeline is read.
            var team = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(t => t.TeamId == teamId)
                       ?? throw new NotFoundException($"Team {teamId} not found.");
            // Keeps only the team's members. Combined with onlyCurrentUser, this leaves the
            // current user only if they belong to the team.
            users = users.Where(u => team.Members.Any(m => m.UserId == u.UserId));
        }

        if (userIds is { Length: > 0 })
        {
            // Ids arrive as strings and are compared with the user id's ToString form, so "007"
            // does not match user 7. A null or empty array applies no filter.
            users = users.Where(u => userIds.Contains(u.UserId.ToString()));
        }

        // Loads every timeline, narrows it to those visible to the current user, then by type; a
        // null or empty type list keeps every type. The lookup by owner gives an empty sequence
        // for a user with no timelines.
        var timelines = (await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false))
            .Where(t => timelineTypes is not { Length: > 0 } || timelineTypes.Contains(t.Schema.Type.Name))
            .ToLookup(t => t.OwnerId);

        // Environments and screenshot storages are read once here and shared by every user's
        // CreateEnvironments call.
        var devices = await GetDevicesAsync(cancellationToken).ConfigureAwait(false);
        // Without includeUsersWithoutTimelines, users with no visible timeline of the requested
        // types are dropped. With it, such users appear with an empty Environments array.
        return users
            .Where(u => includeUsersWithoutTimelines || timelines.Contains(u.UserId))
            .Select(user => new UserEnvironmentsViewModel
            {
                UserId = user.UserId,
                DisplayName = user.DisplayName,
                Archived = user.Archived,
                Environments = CreateEnvironments(user.UserId, timelines[user.UserId], devices)
            })
            .ToArray();
    }

    /// <summary>Leaves out the archived users that have no activity on the day.</summary>
    public async Task<UserEnvironmentsViewModel[]> FilterOutArchivedUsersWithNoDataAsync(UserEnvironmentsViewModel[] users, DateOnly date, CancellationToken cancellationToken)
    {
        // Collects the timeline keys of archived users only; users who are not archived are never
        // checked.
        var archivedTimelineKeys = users.Where(u => u.Archived).SelectMany(GetTimelineKeys).ToArray();
        // When no archived user has a timeline, the list is returned as given without reading any
        // activities.
        if (archivedTimelineKeys.Length == 0)
        {
            return users;
        }

        // The day starts at midnight plus the configured day start shift. For example, a 4-hour
        // shift reads from 04:00 on the date to 04:00 on the next day.
        var fromTime = date.ToDateTime(TimeOnly.MinValue).Add(_globalAppSettings.GetSnapshot().GetDayStartShift());
        // Reads the archived timelines' activities for that day and keeps only the set of timeline
        // keys that have any.
        var timelineKeysWithData = await _activityReader.GetAsync(new GetActivitiesQuery.General(archivedTimelineKeys, fromTime, fromTime.AddDays(1)), cancellationToken)
            .Select(a => a.TimelineKey).ToHashSetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // An archived user stays if any of their timelines has at least one activity that day.
        // Users who are not archived always stay.
        return users.Where(u => !u.Archived || GetTimelineKeys(u).Any(timelineKeysWithData.Contains)).ToArray();

        static IEnumerable<string> GetTimelineKeys(UserEnvironmentsViewModel user) => user.Environments.SelectMany(e => e.Timelines).Select(t => t.TimelineKey);
    }

    /// <summary>The user's devices with their timelines; the server's own (tag and external) timelines too with includeServerTimelines.</summary>
    public async Task<PersonalTimelinesResult> GetPersonalTimelineResultAsync(string userId, bool includeServerTimelines, TimeSpan dayStartShift, CancellationToken cancellationToken)
    {
        // int.Parse throws FormatException when the user id is not a number.
        var ownerId = int.Parse(userId);
        // Unless includeServerTimelines is set, timelines with a null EnvironmentId are dropped.
        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.OwnerId == ownerId && (includeServerTimelines || t.EnvironmentId != null));
        return new PersonalTimelinesResult
        {
            UserId = userId,
            Environments = CreateEnvironments(ownerId, timelines, await GetDevicesAsync(cancellationToken).ConfigureAwait(false)),
            ShiftDayStart = dayStartShift
        };
    }

    /// <summary>"ManicTime/Applications" → "Applications".</summary>
    public static string GetTimelineTypeName(Timeline timeline) => timeline.Schema.Type.Name.Split('/').Last();

    /// <summary>
    /// Activities are visited in order of start time. Each one takes the first row the calculator
    /// reports free at its start, then that row is recorded as taken until the activity's end, so
    /// the order of visits decides the rows.
    /// </summary>
    public static void AssignActivityRows(TimelineDetailsActivityViewModel[] activities)
    {
        var calculator = new ActivityRowCalculator();
        foreach (var activity in activities.OrderBy(a => a.StartTime))
        {
            activity.Row = calculator.GetFirstEmptyRow(activity.StartTime.Ticks);
            calculator.Add(activity.Row, activity.EndTime.Ticks);
        }
    }

    /// <summary>The environments by id and the (user id, environment id) pairs that have a screenshot storage.</summary>
    private sealed record Devices(Dictionary<string, TimelineEnvironment> Environments, HashSet<(string UserId, string EnvironmentId)> Screenshots);

    /// <summary>Reads the environments and screenshot storages once for all the users of a request.</summary>
    private async Task<Devices> GetDevicesAsync(CancellationToken cancellationToken)
        => new(await _timelineEnvironmentDatabase.GetByIdAsync(cancellationToken).ConfigureAwait(false),
            (await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Select(d => (d.UserId, d.EnvironmentId)).ToHashSet());

    /// <summary>
    /// Groups timelines by environment id, and timelines with a null id form one group with a null
    /// EnvironmentId. The device name comes from the group's first timeline and the matching
    /// environment, or null for that group. HasScreenshots matches the user id as a string together
    /// with the environment id, and is false for the null group.
    /// </summary>
    private static EnvironmentDetailsViewModel[] CreateEnvironments(int userId, IEnumerable<Timeline> timelines, Devices devices)
        => timelines.GroupBy(t => t.EnvironmentId).Select(environmentTimelines =>
        {
            var environmentId = environmentTimelines.Key;
            return new EnvironmentDetailsViewModel
            {
                EnvironmentId = environmentId,
                DeviceName = environmentTimelines.First().GetDeviceDisplayName(environmentId == null ? null : devices.Environments.GetValueOrDefault(environmentId)),
                IsVisible = true,
                HasScreenshots = environmentId != null && devices.Screenshots.Contains((userId.ToString(), environmentId)),
                Timelines = environmentTimelines.Select(t => new TimelineDetailsViewModel
                {
                    TimelineKey = t.TimelineKey,
                    TimelineTypeName = t.Schema.Type.Name,
                    TimelineTypeDisplayName = GetTimelineTypeName(t)
                }).ToArray()
            };
        }).ToArray();
}
