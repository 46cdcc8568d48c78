/*
 * Keeps one report per timeline publish key; its change id tells clients whether that timeline's
 * data has changed. The stores of activities, groups and group lists sit beside the reports.
 * AddChangeAsync advances a report's change id and then publishes the report on Changed.
 * ReportService listens there to hold a request open until a newer change id appears or a timeout
 * passes. ActivityReportDatabase also deletes a timeline's data and cuts time ranges out of its
 * activities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>The report of one timeline (by its publish key): its last change id tells clients whether to read again.</summary>
public class Report
{
    public string ReportType { get; set; } = "Activity";

    public string PublishKey { get; set; }

    public RandomSequence ChangeId { get; set; }

    public DateTime UpdatedUtcTime { get; set; }
}

/// <summary>A change id: a random part that changes when the sequence starts over, and the sequence, as "Id-Sequence".</summary>
public record RandomSequence(string Id, long Sequence)
{
    /// <summary>
    /// The random part is the first 8 hex digits of a new GUID and the sequence starts at 1, as in
    /// "3f9a0c1e-1".
    /// </summary>
    public static RandomSequence New() => new(Guid.NewGuid().ToString("N")[..8], 1);

    public static RandomSequence Parse(string value)
    {
        // The value is split at its last dash, so the id may contain dashes itself: "a1-b2-17"
        // gives id "a1-b2" and sequence 17. A value with no dash, a leading dash or a non-numeric
        // tail throws OperationValidationException.
        var separator = value.LastIndexOf('-');
        if (separator <= 0 || !long.TryParse(value[(separator + 1)..], out var sequence))
        {
            throw new OperationValidationException("Invalid change id: " + value);
        }

        return new RandomSequence(value[..separator], sequence);
    }

    public RandomSequence Next() => this with { Sequence = Sequence + 1 };

    /// <summary>
    /// A null other counts as older. A different random part counts as newer whatever the numbers,
    /// because the sequence started over. ("x",5) is newer than ("x",4) and than ("y",9), but not
    /// than ("x",5).
    /// </summary>
    public bool IsNewerThan(RandomSequence other) => other == null || Id != other.Id || Sequence > other.Sequence;

    public string Format() => Id + "-" + Sequence;
}

/// <summary>A group of a timeline (an application, a document, a tag).</summary>
public class ReportGroup
{
    public int GroupId { get; set; }

    public string Name { get; set; }

    /// <summary>Hex colour without '#'.</summary>
    public string Color { get; set; }

    public string TimelineKey { get; set; }

    public string Key { get; set; }

    public string ReportGroupType { get; set; }

    public byte[] Icon16 { get; set; }

    public bool SkipColor { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares the Icon16 array with the original.
    /// </summary>
    public ReportGroup Clone() => (ReportGroup)MemberwiseClone();
}

/// <summary>A combination of groups, such as the tags of a tag activity ("Project A, Billable").</summary>
public class ReportGroupList
{
    public int GroupListId { get; set; }

    public string Name { get; set; }

    public string Color { get; set; }

    public string TimelineKey { get; set; }

    public string Key { get; set; }

    public string ReportGroupType { get; set; }

    public int[] GroupIds { get; set; } = Array.Empty<int>();

    [JsonIgnore]
    public ReportGroup[] Groups { get; set; } = Array.Empty<ReportGroup>();

    public ReportGroupList Clone() => (ReportGroupList)MemberwiseClone();
}

public interface IActivityReportDatabase
{
    EntityReportDatabase EntityReportDatabase { get; }
}

/// <summary>The timelines' reports and their change ids; tells listeners of each change.</summary>
public class EntityReportDatabase
{
    private readonly JsonStore<Report> _store;
    private readonly Subject<Report> _changed = new();

    public EntityReportDatabase(JsonStore<Report> store)
    {
        _store = store;
    }

    public IObservable<Report> Changed => _changed.AsObservable();

    /// <summary>
    /// Reads all reports and takes the first with the key, or null when the timeline has none.
    /// </summary>
    public async Task<Report> GetReportAsync(string publishKey, CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(r => r.PublishKey == publishKey);

    /// <summary>The reports by publish key (the first of each), for a request that reads several.</summary>
    public async Task<Dictionary<string, Report>> GetReportsByPublishKeyAsync(CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(r => r.PublishKey != null)
            .DistinctBy(r => r.PublishKey)
            .ToDictionary(r => r.PublishKey);

    /// <summary>Gives the report a new change id, creating it if the timeline had none.</summary>
    public async Task<Report> AddChangeAsync(string publishKey, CancellationToken cancellationToken)
    {
        // Finding or creating the report and setting its new change id both happen inside the
        // store's update callback, and the report the callback returns is the one published.
        var report = await _store.UpdateAsync(d =>
        {
            var found = d.Items.FirstOrDefault(r => r.PublishKey == publishKey);
            if (found == null)
            {
                found = new Report { PublishKey = publishKey, ChangeId = RandomSequence.New() };
                d.Items.Add(found);
            }
            else
            {
                // A first change creates the report at sequence 1, and later changes add 1, so
                // "ab12cd34-7" becomes "ab12cd34-8". A report stored without a change id gets a
                // new random part, which IsNewerThan treats as newer.
                found.ChangeId = found.ChangeId?.Next() ?? RandomSequence.New();
            }

            found.UpdatedUtcTime = DateTime.UtcNow;
            return found;
        }, cancellationToken).ConfigureAwait(false);
        // The report is published only after UpdateAsync has completed. Subject calls its
        // subscribers on this thread before OnNext returns.
        _changed.OnNext(report);
        return report;
    }

    public Task DeleteAsync(string publishKey, CancellationToken cancellationToken)
        => _store.UpdateAsync(d => { d.Items.RemoveAll(r => r.PublishKey == publishKey); }, cancellationToken);
}

/// <summary>The activities, groups and group lists of all timelines, with their reports.</summary>
public class ActivityReportDatabase : IActivityReportDatabase
{
    public ActivityReportDatabase(
        EntityReportDatabase entityReportDatabase,
        JsonStore<ActivityReportActivity> activities,
        JsonStore<ReportGroup> groups,
        JsonStore<ReportGroupList> groupLists)
    {
        EntityReportDatabase = entityReportDatabase;
        Activities = activities;
        Groups = groups;
        GroupLists = groupLists;
    }

    public EntityReportDatabase EntityReportDatabase { get; }

    public JsonStore<ActivityReportActivity> Activities { get; }

    public JsonStore<ReportGroup> Groups { get; }

    public JsonStore<ReportGroupList> GroupLists { get; }

    /// <summary>
    /// Removes activities, then group lists, then groups, then the report, each in its own update,
    /// so a cancellation or failure part-way keeps the earlier removals. The data is matched by
    /// TimelineKey and the report by PublishKey.
    /// </summary>
    public async Task DeleteTimelineDataAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        await Activities.UpdateAsync(d => { d.Items.RemoveAll(a => a.TimelineKey == timeline.TimelineKey); }, cancellationToken).ConfigureAwait(false);
        await GroupLists.UpdateAsync(d => { d.Items.RemoveAll(g => g.TimelineKey == timeline.TimelineKey); }, cancellationToken).ConfigureAwait(false);
        await Groups.UpdateAsync(d => { d.Items.RemoveAll(g => g.TimelineKey == timeline.TimelineKey); }, cancellationToken).ConfigureAwait(false);
        await EntityReportDatabase.DeleteAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Removes the parts of the timeline's activities inside the ranges (clock times), splitting those that span a range.</summary>
    public Task CutAsync(string timelineKey, IEnumerable<(DateTime From, DateTime To)> ranges, CancellationToken cancellationToken)
        => Activities.UpdateAsync(d =>
        {
            // The overlap query runs again for each range, so a tail split off by one range can be
            // cut again by a later range.
            foreach (var (from, to) in ranges)
            {
                // ToArray takes a snapshot because the loop adds to and removes from d.Items.
                // Overlap is strict on clock times, so an activity that only touches a range's
                // edge is left alone.
                foreach (var activity in d.Items.Where(a => a.TimelineKey == timelineKey && a.StartTime.DateTime < to && a.EndTime.DateTime > from).ToArray())
                {
                    // For the range 10:00–11:00, an activity from 09:00 to 12:00 keeps 09:00–10:00
                    // and gains a new activity from 11:00 to 12:00. One from 10:30 to 12:00 is
                    // replaced by 11:00–12:00, and one from 10:15 to 10:45 is removed.
                    if (activity.EndTime.DateTime > to)
                    {
                        var rest = activity.Clone();
                        rest.ActivityId = d.NewId();
                        rest.StartTime = new DateTimeOffset(to, activity.EndTime.Offset);
                        d.Items.Add(rest);
                    }

                    if (activity.StartTime.DateTime < from)
                    {
                        activity.EndTime = new DateTimeOffset(from, activity.StartTime.Offset);
                    }
                    else
                    {
                        d.Items.Remove(activity);
                    }
                }
            }
        }, cancellationToken);
}

public class ReportService
{
    private readonly EntityReportDatabase _entityReportDatabase;

    public ReportService(EntityReportDatabase entityReportDatabase)
    {
        _entityReportDatabase = entityReportDatabase;
    }

    /// <summary>The report once its change id is newer than lastChange, or as it is when the timeout passes.</summary>
    public async Task<Report> WaitForReportAsync(string reportType, string publishKey, RandomSequence lastChange, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The subscription is made before the first read, so a change made between that read and
        // the wait still completes the task.
        using var subscription = _entityReportDatabase.Changed
            .Where(r => r.PublishKey == publishKey && r.ReportType == reportType)
            .Subscribe(_ => changed.TrySetResult(true));

        var report = await _entityReportDatabase.GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
        // Returns at once when a matching report already has a change id newer than the client's,
        // such as stored "ab12cd34-8" against lastChange "ab12cd34-7". A missing report or a
        // different report type waits.
        if (report != null && report.ReportType == reportType && report.ChangeId.IsNewerThan(lastChange))
        {
            return report;
        }

        // The linked source fires on the timeout or on the caller's cancellation, and either way
        // completes the task with false. TrySetResult lets the first of change, timeout or
        // cancellation decide the result.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        using (timeoutSource.Token.Register(() => changed.TrySetResult(false)))
        {
            await changed.Task.ConfigureAwait(false);
        }

        // Only the caller's cancellation throws. After a timeout the report is read again and
        // returned as it is, which may be unchanged or null.
        cancellationToken.ThrowIfCancellationRequested();
        return await _entityReportDatabase.GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
    }
}
