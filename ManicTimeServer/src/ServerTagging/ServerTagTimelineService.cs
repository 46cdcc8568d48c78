using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>The server tag timeline of a user: the user's tag timeline kept on the server, not on a device.</summary>
public class ServerTagTimelineService
{
    private readonly ITimelineService _timelineService;

    public ServerTagTimelineService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
        => GetServerTagTimeline(await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false), ownerId);

    /// <summary>The owner's server tag timeline among timelines already read.</summary>
    public static Timeline GetServerTagTimeline(IEnumerable<Timeline> timelines, int ownerId)
        => timelines.FirstOrDefault(t => t.OwnerId == ownerId && t.EnvironmentId == null && t.Source == null && t.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name);
}
