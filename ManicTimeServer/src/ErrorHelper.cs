/*
 * Builds an error message for a timeline failure. When the timeline can be looked up, the message
 * names it by key, owner display name, device name and schema type name; otherwise it names the
 * key alone. Lookup failures are logged and never replace the original exception text.
 */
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
        Tuple<string, string, string, string> tuple = await GetTimelineDescriptionAsync(timelineKey, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Null means the timeline was missing or the lookup threw, so only the key and the
        // exception are reported.
        if (tuple == null)
        {
            return $"Error on timeline {timelineKey}. {ex}";
        }
        return $"Error on timeline {tuple.Item1}, {tuple.Item2}, {tuple.Item3}, {tuple.Item4}. {ex}";
    }

    private async Task<Tuple<string, string, string, string>?> GetTimelineDescriptionAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            Timeline timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (timeline == null)
            {
                return null;
            }
            // SingleOrDefault throws if several users match the owner id; the catch turns that
            // into a null description.
            ServerUser serverUser = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(continueOnCapturedContext: false)).SingleOrDefault();
            // A missing owner yields an empty name instead of failing.
            return Tuple.Create(timelineKey, (serverUser == null) ? "" : serverUser.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
            return null;
        }
    }
}
