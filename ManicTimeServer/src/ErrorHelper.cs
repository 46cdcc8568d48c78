using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public class ErrorHelper
{
    private readonly ITimelineService _timelineService;

    private readonly IUserDatabase _userDatabase;

    public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
    {
        _timelineService = timelineService;
        _userDatabase = userDatabase;
    }

    public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
    {
        Tuple<string, string, string, string> tuple = await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        Tuple<string, string, string, string> tuple2 = tuple;
        if (tuple2 == null)
        {
            return $"Error on timeline {timelineKey}. {ex}";
        }
        return $"Error on timeline {tuple2.Item1}, {tuple2.Item2}, {tuple2.Item3}, {tuple2.Item4}. {ex}";
    }

    private async Task<Tuple<string, string, string, string>?> CreateTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            Timeline timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            Timeline timeline2 = timeline;
            if (timeline2 == null)
            {
                return null;
            }
            ServerUser serverUser = (await _userDatabase.GetUsersAsync(cancellationToken, timeline2.OwnerId).ConfigureAwait(continueOnCapturedContext: false)).SingleOrDefault();
            return Tuple.Create(timelineKey, (serverUser == null) ? "" : serverUser.DisplayName, timeline2.GetDeviceDisplayName(), timeline2.Schema.Type.Name);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
            return null;
        }
    }
}
