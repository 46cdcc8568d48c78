using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines;

public enum TimelineAccessType
{
    Read,
    Edit,
    /// <summary>
    /// Only the EditTimelines permission decides this, whoever owns the timeline.
    /// </summary>
    EditOther
}

/// <summary>Who may do what with a timeline: the owner reads and edits it; others read with ViewTimelines and edit with EditTimelines.</summary>
public class TimelineServiceHelper
{
    private readonly IUserAccessor _userAccessor;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public TimelineServiceHelper(IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _userAccessor = userAccessor;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public Task<bool> HasAccessToTimelineAsync(int ownerId, string deviceDisplayName, string environmentId, TimelineAccessType accessType, CancellationToken cancellationToken)
    {
        // With no current user this is null, so ownerId == userId is false: Read then rests on
        // ViewTimelines, and Edit is refused.
        var userId = _userAccessor.User?.UserId;
        // Edit is for the owner only, even with EditTimelines. EditOther rests on the permission
        // alone, so an owner who lacks it is refused.
        var hasAccess = accessType switch
        {
            TimelineAccessType.Read => ownerId == userId || _authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewTimelines),
            TimelineAccessType.Edit => ownerId == userId,
            _ => _authorizationTokenAccessor.Token.IsAuthorized(Operation.EditTimelines)
        };
        if (!hasAccess)
        {
            // A refusal is logged here and not thrown; each caller decides what a refusal means.
            ApplicationLog.WriteInfo($"User {userId} may not {accessType} timelines of user {ownerId} on device {deviceDisplayName} ({environmentId}).");
        }

        // Nothing here is awaited; the answer is computed at once and wrapped.
        return Task.FromResult(hasAccess);
    }

    /// <summary>
    /// The input order is kept, and each timeline that is left out writes its own log line.
    /// </summary>
    public async Task<Timeline[]> GetTimelinesVisibleToCurrentUserAsync(Timeline[] timelines, CancellationToken cancellationToken)
    {
        var visible = new List<Timeline>();
        foreach (var timeline in timelines)
        {
            if (await HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(), timeline.EnvironmentId, TimelineAccessType.Read, cancellationToken).ConfigureAwait(false))
            {
                visible.Add(timeline);
            }
        }

        return visible.ToArray();
    }
}

public class GetTimelineResult
{
    public GetTimelineResult(Timeline timeline, ServerUser owner, TimelineEnvironment timelineEnvironment)
    {
        Timeline = timeline;
        Owner = owner;
        TimelineEnvironment = timelineEnvironment;
    }

    public Timeline Timeline { get; }

    public ServerUser Owner { get; }

    public TimelineEnvironment TimelineEnvironment { get; }
}

public class TimelineHandlerHelper
{
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly IUserDatabase _userDatabase;

    public TimelineHandlerHelper(TimelineServiceHelper timelineServiceHelper, TimelineEnvironmentDatabase timelineEnvironmentDatabase, IUserDatabase userDatabase)
    {
        _timelineServiceHelper = timelineServiceHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _userDatabase = userDatabase;
    }

    /// <summary>The timeline with its owner and device, once access is granted; an archived owner's timelines are changed only with allowArchivedOwner.</summary>
    public async Task<GetTimelineResult> GetTimelineAsync(Timeline timeline, TimelineAccessType accessType, bool allowArchivedOwner, CancellationToken cancellationToken)
    {
        // This check runs first, because everything after it reads from the timeline.
        if (timeline == null)
        {
            throw new NotFoundException("Timeline does not exist.");
        }

        // With no EnvironmentId the environment stays null and is passed on as null in the result.
        var environment = timeline.EnvironmentId == null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);
        // Access is checked before the owner is looked up, so a refused caller gets
        // SecurityException even when the owner is missing.
        if (!await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(environment), timeline.EnvironmentId, accessType, cancellationToken).ConfigureAwait(false))
        {
            throw new SecurityException("Not allowed.");
        }

        // GetUsersAsync uses the default query, which leaves out deleted users, so a deleted owner
        // ends in NotFoundException.
        var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault()
                    ?? throw new NotFoundException($"Owner {timeline.OwnerId} of timeline {timeline.TimelineKey} not found.");
        // Reading is always allowed for an archived owner; only changes need allowArchivedOwner.
        if (owner.Archived && accessType != TimelineAccessType.Read && !allowArchivedOwner)
        {
            throw new OperationValidationException($"User {owner.UserId} is archived.");
        }

        return new GetTimelineResult(timeline, owner, environment);
    }
}

public class ActivityService
{
    private readonly ActivityReportDatabase _activityReportDatabase;
    private readonly TimelineLockService _timelineLockService;

    public ActivityService(ActivityReportDatabase activityReportDatabase, TimelineLockService timelineLockService)
    {
        _activityReportDatabase = activityReportDatabase;
        _timelineLockService = timelineLockService;
    }

    /// <summary>Removes the parts of the timeline's activities inside the intervals; the change carries the timeline's new change id.</summary>
    public async Task<Tuple<Timeline, Change[]>> DeleteActivitiesAsync(Timeline timeline, Interval<DateTimeSeconds>[] intervals, CancellationToken cancellationToken)
    {
        // The lock is held over both the cut and the change record, and waiting for it is limited
        // to 10 seconds.
        using (await _timelineLockService.LockTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            await _activityReportDatabase.CutAsync(timeline.TimelineKey, intervals.Select(i => ((DateTime)i.Start, (DateTime)i.End)), cancellationToken).ConfigureAwait(false);
            // The change is recorded under the PublishKey, while the cut uses the TimelineKey.
            var report = await _activityReportDatabase.EntityReportDatabase.AddChangeAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
            return Tuple.Create(timeline, new[] { new Change(timeline.TimelineKey, report.ChangeId) });
        }
    }
}
