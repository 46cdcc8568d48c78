/*
 * Serves the admin list of every timeline on the server, and the action that merges a tag timeline
 * into its owner's server tag timeline. GetTimelines checks the EditTimelines permission, then
 * loads users, timelines, published reports and environments once each. It joins them in memory
 * for each timeline, so the number of reads does not grow with the number of timelines. Merge
 * hands the work straight to MyTimelinesControllerService.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

/// <summary>The timelines on the server, and merging a tag timeline into its owner's server tag timeline.</summary>
[Authorize]
[Route("ui-api/admin/settings/myTimelines")]
public class MyTimelinesController : Controller
{
    private readonly MyTimelinesControllerService _myTimelinesControllerService;
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesController(
        MyTimelinesControllerService myTimelinesControllerService,
        ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        IActivityReportDatabase activityReportDatabase,
        IUserDatabase userDatabase,
        ServerTagTimelineService serverTagTimelineService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _myTimelinesControllerService = myTimelinesControllerService;
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _activityReportDatabase = activityReportDatabase;
        _userDatabase = userDatabase;
        _serverTagTimelineService = serverTagTimelineService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [HttpGet]
    [Route("")]
    public async Task<TimelineViewModel[]> GetTimelines(CancellationToken cancellationToken)
    {
        // The permission is checked before any data is loaded.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);
        // Users are keyed by id for the per-timeline lookup of the owner's name. ToDictionary
        // throws if two users share an id, and an owner missing from the dictionary gives a null
        // Username.
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var reports = await _activityReportDatabase.EntityReportDatabase.GetReportsByPublishKeyAsync(cancellationToken).ConfigureAwait(false);
        var environments = await _timelineEnvironmentDatabase.GetByIdAsync(cancellationToken).ConfigureAwait(false);
        return timelines.Select(timeline =>
        {
            // A timeline without a publish key or environment id gets null here instead of a
            // lookup, which keeps a null key out of the dictionaries.
            var report = timeline.PublishKey == null ? null : reports.GetValueOrDefault(timeline.PublishKey);
            var environment = timeline.EnvironmentId == null ? null : environments.GetValueOrDefault(timeline.EnvironmentId);
            // Searches all loaded timelines for the owner's server tag timeline. The result is
            // used only to decide CanMerge.
            var serverTagTimeline = ServerTagTimelineService.GetServerTagTimeline(timelines, timeline.OwnerId);
            // A timeline with no published report gets the default UpdatedUtcTime, a
            // CurrentChangeId of 0 and a null Version. CanMerge is true only for a tag timeline
            // whose owner has a server tag timeline that is a different timeline, so a server tag
            // timeline is never offered a merge into itself.
            return new TimelineViewModel
            {
                Username = users.GetValueOrDefault(timeline.OwnerId)?.Username,
                TimelineKey = timeline.TimelineKey,
                SchemaName = timeline.Schema.Type.Name,
                DisplayName = TimelinesViewHelper.GetTimelineTypeName(timeline),
                UpdatedUtcTime = report?.UpdatedUtcTime ?? default,
                CurrentChangeId = (int)(report?.ChangeId?.Sequence ?? 0),
                Version = report?.ChangeId?.Format(),
                DeviceDisplayName = timeline.GetDeviceDisplayName(environment),
                CanDelete = true,
                CanMerge = timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name
                           && serverTagTimeline != null && serverTagTimeline.TimelineKey != timeline.TimelineKey
            };
        }).ToArray();
    }

    /// <summary>
    /// Returns the service's task without awaiting it. The timeline key is bound from the request
    /// by its parameter name.
    /// </summary>
    [HttpPost]
    [Route("merge")]
    public Task Merge(string timelineKey, CancellationToken cancellationToken)
        => _myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
}
