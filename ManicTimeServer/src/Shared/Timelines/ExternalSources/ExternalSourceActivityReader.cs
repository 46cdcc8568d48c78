using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>Reads the activities of timelines whose Source names it (a plug-in registers one per source name).</summary>
public interface IExternalSourceActivityReader
{
    Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime, TimeSpan timezoneOffset, CancellationToken cancellationToken);
}

/// <summary>Groups and activities by their ids in the source.</summary>
public class ExternalSourceActivityReaderResult
{
    public Dictionary<string, ExternalSourceGroup> Groups { get; set; } = new();

    public Dictionary<string, ExternalSourceActivity> Activities { get; set; } = new();
}

public class ExternalSourceGroup
{
    public string GroupId { get; set; }

    public string Name { get; set; }

    /// <summary>Hex colour without '#'.</summary>
    public string Color { get; set; }
}

public class ExternalSourceActivity
{
    public string GroupId { get; set; }

    /// <summary>Optional; Description is shown when it is missing.</summary>
    public string Name { get; set; }

    public string Description { get; set; }

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }
}
