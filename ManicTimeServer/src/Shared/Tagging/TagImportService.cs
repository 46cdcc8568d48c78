/*
 * Copies one timeline's tag activities into another. It reads all the source activities and can
 * first clear the target at their times. It then maps the source tags and tag combinations to
 * target ones by name, and adds cloned activities that point at the mapped ids. Combinations need
 * the tag id map and activities need both maps, so the steps run in that order. Each step is its
 * own store write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>The imported tags replace whatever the target had at their times.</summary>
    ReplaceAll
}

public class TagImportService
{
    private readonly ActivityReportDatabase _activityReportDatabase;
    private readonly IActivityReader _activityReader;

    public TagImportService(ActivityReportDatabase activityReportDatabase, IActivityReader activityReader)
    {
        _activityReportDatabase = activityReportDatabase;
        _activityReader = activityReader;
    }

    /// <summary>Copies the source's tag activities into the target, with their tags and tag combinations matched by name.</summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        // DateTime.MinValue to DateTime.MaxValue asks for the source's whole history.
        var activities = await _activityReader
            .GetAsync(new GetActivitiesQuery.General(new[] { source.TimelineKey }, DateTime.MinValue, DateTime.MaxValue), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        if (mode == TagMode.ReplaceAll)
        {
            // Each source activity's span is cut from the target first, using
            // DateTimeOffset.DateTime, the clock time without its offset.
            await _activityReportDatabase.CutAsync(target.TimelineKey, activities.Select(a => (a.StartTime.DateTime, a.EndTime.DateTime)), cancellationToken).ConfigureAwait(false);
        }

        // ToDictionary runs inside the update delegate, so matching and adding happen under the
        // store's lock and new groups are saved with it; the result maps each source group id to a
        // target group id.
        var groupIds = await _activityReportDatabase.Groups.UpdateAsync(d => activities
            .SelectMany(a => a.GroupList?.Groups ?? new[] { a.Group })
            .Where(g => g != null)
            .DistinctBy(g => g.GroupId)
            .ToDictionary(g => g.GroupId, g =>
            {
                // A match needs the same timeline and the exact name; a group added earlier in
                // this loop is found by any later source group of the same name, so both share one
                // target id.
                var existing = d.Items.FirstOrDefault(e => e.TimelineKey == target.TimelineKey && e.Name == g.Name);
                if (existing == null)
                {
                    existing = g.Clone();
                    existing.GroupId = d.NewId();
                    existing.TimelineKey = target.TimelineKey;
                    d.Items.Add(existing);
                }

                return existing.GroupId;
            }), cancellationToken).ConfigureAwait(false);

        var groupListIds = await _activityReportDatabase.GroupLists.UpdateAsync(d => activities
            .Select(a => a.GroupList)
            .Where(l => l != null)
            .DistinctBy(l => l.GroupListId)
            .ToDictionary(l => l.GroupListId, l =>
            {
                var existing = d.Items.FirstOrDefault(e => e.TimelineKey == target.TimelineKey && e.Name == l.Name);
                if (existing == null)
                {
                    existing = l.Clone();
                    existing.GroupListId = d.NewId();
                    existing.TimelineKey = target.TimelineKey;
                    // The new combination's tag ids are translated to target ids, and ids with no
                    // mapped group are dropped.
                    existing.GroupIds = l.GroupIds.Where(groupIds.ContainsKey).Select(id => groupIds[id]).ToArray();
                    d.Items.Add(existing);
                }

                return existing.GroupListId;
            }), cancellationToken).ConfigureAwait(false);

        await _activityReportDatabase.Activities.UpdateAsync(d =>
        {
            foreach (var activity in activities)
            {
                var copy = activity.Clone();
                // Each copy gets a fresh id from the activities store and the target's timeline
                // and publish keys.
                copy.ActivityId = d.NewId();
                copy.TimelineKey = target.TimelineKey;
                copy.TimelinePublishKey = target.PublishKey;
                copy.GroupId = activity.GroupId == null ? null : groupIds.GetValueOrDefault(activity.GroupId.Value);
                copy.GroupListId = activity.GroupListId == null ? null : groupListIds.GetValueOrDefault(activity.GroupListId.Value);
                d.Items.Add(copy);
            }
        }, cancellationToken).ConfigureAwait(false);

        await _activityReportDatabase.EntityReportDatabase.AddChangeAsync(target.PublishKey, cancellationToken).ConfigureAwait(false);
    }
}
