/*
 * Reads a report's activities for a time window. It loads every activity, group and group list
 * from the report database and keeps the activities of the requested timelines that overlap the
 * window. It yields them by start time with their group and group list attached, and resolves each
 * group list's own groups from its ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

public abstract class GetActivitiesQuery
{
    /// <summary>The activities of the timelines that overlap fromTime–toTime (clock times).</summary>
    public class General : GetActivitiesQuery
    {
        public General(string[] timelineKeys, DateTime fromTime, DateTime toTime)
        {
            TimelineKeys = timelineKeys;
            FromTime = fromTime;
            ToTime = toTime;
        }

        public string[] TimelineKeys { get; }

        public DateTime FromTime { get; }

        public DateTime ToTime { get; }
    }
}

public interface IActivityReader
{
    IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, CancellationToken cancellationToken);
}

public class ActivityReader : IActivityReader
{
    private readonly ActivityReportDatabase _database;

    public ActivityReader(ActivityReportDatabase database)
    {
        _database = database;
    }

    public async IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Only the General query is handled; any other subtype makes this cast throw.
        var general = (GetActivitiesQuery.General)query;
        var activities = await _database.Activities.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Groups and group lists are keyed by id for lookups per activity; a duplicate id in the
        // store makes ToDictionary throw.
        var groups = (await _database.Groups.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(g => g.GroupId);
        var groupLists = (await _database.GroupLists.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(g => g.GroupListId);

        // Overlap uses clock times with the offsets dropped and is strict. For 09:00–10:00, an
        // activity from 08:30 to 09:00 is skipped and one from 09:59 to 11:00 is kept. Sorting is
        // by the DateTimeOffset instant.
        foreach (var activity in activities
                     .Where(a => general.TimelineKeys.Contains(a.TimelineKey)
                                 && a.EndTime.DateTime > general.FromTime
                                 && a.StartTime.DateTime < general.ToTime)
                     .OrderBy(a => a.StartTime))
        {
            activity.Group = activity.GroupId == null ? null : groups.GetValueOrDefault(activity.GroupId.Value);
            activity.GroupList = activity.GroupListId == null ? null : groupLists.GetValueOrDefault(activity.GroupListId.Value);
            if (activity.GroupList != null)
            {
                // Ids with no stored group are dropped, so Groups can be shorter than GroupIds.
                activity.GroupList.Groups = activity.GroupList.GroupIds.Select(groups.GetValueOrDefault).Where(g => g != null).ToArray();
            }

            yield return activity;
        }
    }
}
