/*
 * Builds the inputs of activity reports: which timeline types a report reads, which timelines
 * match those types and users, and the active spans within those timelines. CreateReportQueryAsync
 * picks the timelines first. GetActiveTimesAsync then reads their activities through
 * IActivityReader, keeps only the active ones, and tags each with the owner of its timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>The timeline types a report reads.</summary>
public record ReportGroupTypes(string[] TimelineTypes);

/// <summary>The timelines a report reads, with their owners.</summary>
public record ReportQuery(Timeline[] Timelines);

/// <summary>Reports over the users' stored activities.</summary>
public class AnalyticsService
{
    public const string ComputerUsageTimelineType = "ManicTime/ComputerUsage";

    private readonly ITimelineService _timelineService;
    private readonly IActivityReader _activityReader;

    public AnalyticsService(ITimelineService timelineService, IActivityReader activityReader)
    {
        _timelineService = timelineService;
        _activityReader = activityReader;
    }

    /// <summary>Active time is the active activities of the computer usage timelines.</summary>
    public ReportGroupTypes GetActiveTimeReportGroupTypes() => new(new[] { ComputerUsageTimelineType });

    public async Task<ReportQuery> CreateReportQueryAsync(ReportGroupTypes reportTypes, int[] userIds = null, CancellationToken cancellationToken = default)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // A timeline with no schema or type has a null name and matches only if the type list
        // holds null. A null userIds keeps every owner, while an empty array keeps none.
        return new ReportQuery(timelines
            .Where(t => reportTypes.TimelineTypes.Contains(t.Schema?.Type?.Name) && (userIds == null || userIds.Contains(t.OwnerId)))
            .ToArray());
    }

    public LastActiveTimeQuery CreateGetLastActiveTimeQuery(GroupByUnit unit, ReportQuery query) => new(unit, query);

    /// <summary>The active activities of the query's timelines between fromTime and toTime, cut to that range, with their owners.</summary>
    public async Task<(int OwnerId, DateTime Start, DateTime End)[]> GetActiveTimesAsync(ReportQuery query, DateTime fromTime, DateTime toTime,
        CancellationToken cancellationToken)
    {
        // Maps each timeline key to its owner, and ToDictionary throws if the query repeats a
        // timeline key. The same keys are the timelines the reader is asked for.
        var owners = query.Timelines.ToDictionary(t => t.TimelineKey, t => t.OwnerId);
        var result = new List<(int, DateTime, DateTime)>();
        await foreach (var activity in _activityReader.GetAsync(new GetActivitiesQuery.General(owners.Keys.ToArray(), fromTime, toTime), cancellationToken)
                           .ConfigureAwait(false))
        {
            // The test against true skips both false and null, so an activity whose active state
            // is unknown is left out.
            if (activity.IsActive != true)
                continue;
            // The owner is looked up by the activity's timeline key, so each activity the reader
            // returns must belong to one of the queried timelines.
            result.Add((owners[activity.TimelineKey], activity.StartTime.DateTime.GetMaxTime(fromTime), activity.EndTime.DateTime.GetMinTime(toTime)));
        }

        return result.ToArray();
    }
}
