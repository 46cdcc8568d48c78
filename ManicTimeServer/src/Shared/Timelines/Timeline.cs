using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A timeline of one owner, uploaded from a device (EnvironmentId) or kept on the server; external when Source is set.</summary>
public class Timeline
{
    public string TimelineKey { get; set; }

    /// <summary>The key of the timeline's activity report.</summary>
    public string PublishKey { get; set; }

    public int OwnerId { get; set; }

    public string EnvironmentId { get; set; }

    public TimelineSchema Schema { get; set; }

    public TimelineSource Source { get; set; }

    public Dictionary<string, string> Properties { get; set; } = new();

    public Guid UploadToken { get; set; }

    public string GetDeviceDisplayName(TimelineEnvironment environment = null)
        => environment?.Environment?.DeviceName ?? EnvironmentId ?? string.Empty;
}

public class TimelineSchema
{
    public TimelineType Type { get; set; }

    public static TimelineSchema Create(string typeName) => new() { Type = new TimelineType { Name = typeName } };
}

/// <summary>Name such as "ManicTime/Applications", "ManicTime/Tags" or "ManicTime/AutoTags".</summary>
public class TimelineType
{
    public string Name { get; set; }
}

/// <summary>The external source whose activity reader serves the timeline.</summary>
public class TimelineSource
{
    public string Name { get; set; }
}

/// <summary>A device of a user, which uploads timelines.</summary>
public class TimelineEnvironment
{
    public int? OwnerId { get; set; }

    public DeviceEnvironment Environment { get; set; }
}

public class DeviceEnvironment
{
    public string EnvironmentId { get; set; }

    public string DeviceName { get; set; }
}

public class TimelineEnvironmentDatabase
{
    private readonly JsonStore<TimelineEnvironment> _store;

    public TimelineEnvironmentDatabase(JsonStore<TimelineEnvironment> store)
    {
        _store = store;
    }

    public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(e => e.Environment?.EnvironmentId == environmentId);

    /// <summary>The environments by id (the first of each), for a request that looks up several.</summary>
    public async Task<Dictionary<string, TimelineEnvironment>> GetByIdAsync(CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(e => e.Environment?.EnvironmentId != null)
            .DistinctBy(e => e.Environment.EnvironmentId)
            .ToDictionary(e => e.Environment.EnvironmentId);
}

public interface ITimelineService
{
    Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>Adds a timeline kept on the server, such as a plug-in's external one.</summary>
    Task AddTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    /// <summary>Deletes the timeline with its activities and report; deletedByUserId is null when the server deletes it.</summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}

public class TimelineService : ITimelineService
{
    private readonly JsonStore<Timeline> _store;
    private readonly ActivityReportDatabase _activityReportDatabase;

    public TimelineService(JsonStore<Timeline> store, ActivityReportDatabase activityReportDatabase)
    {
        _store = store;
        _activityReportDatabase = activityReportDatabase;
    }

    public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(t => t.TimelineKey == timelineKey);

    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToArray();

    public Task AddTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
        => _store.UpdateAsync(d => d.Items.Add(timeline), cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        var timeline = await _store.UpdateAsync(d =>
        {
            var found = d.Items.FirstOrDefault(t => t.TimelineKey == timelineKey);
            d.Items.Remove(found);
            return found;
        }, cancellationToken).ConfigureAwait(false);
        if (timeline == null)
        {
            throw new NotFoundException("Timeline does not exist: " + timelineKey);
        }

        await _activityReportDatabase.DeleteTimelineDataAsync(timeline, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo($"Timeline {timelineKey} of user {timeline.OwnerId} deleted ({reason}){(deletedByUserId == null ? "" : " by user " + deletedByUserId)}.");
    }
}
