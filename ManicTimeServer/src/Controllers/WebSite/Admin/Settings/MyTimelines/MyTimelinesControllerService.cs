/*
 * Merges a user's timeline into that owner's server tag timeline and then deletes the source. The
 * source is found by key, and the target is found through the source's OwnerId. Merging a timeline
 * into itself is rejected before anything changes. Tags are imported in ReplaceAll mode while the
 * target is locked, and only then is the source deleted under its own lock. Each lock waits up to
 * ten seconds.
 */
using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(ITimelineService timelineService,
                                        ServerTagTimelineService serverTagTimelineService,
                                        TagImportService tagImportService,
                                        TimelineLockService timelineLockService,
                                        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        // The permission check comes before any lookup, so unauthorized callers learn nothing
        // about which timelines exist.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, cancellationToken).ConfigureAwait(false);
        if (sourceTimeline == null)
        {
            // A missing source is reported as not found, whereas a missing server tag timeline is
            // treated as a validation error.
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
        }

        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
        if (serverTagTimeline == null)
        {
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        }

        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
        {
            throw new OperationValidationException($"Cannot merge same timeline!");
        }

        // 1. Import tags to server tag tags
        using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            // The two locks are taken one after the other and never held together. If this import
            // throws, the second block never runs and the source timeline survives.
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.ReplaceAll, cancellationToken).ConfigureAwait(false);
        }

        // 2. Delete source timeline
        using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            // Deletion starts only after the import has returned, so a failure here leaves the
            // tags already copied into the server tag timeline.
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
        }
    }
}
