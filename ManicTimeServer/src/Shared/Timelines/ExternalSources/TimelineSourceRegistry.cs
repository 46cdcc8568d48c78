using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>The activity readers of timelines kept outside the server, by the timeline source's name.</summary>
public class TimelineSourceRegistry
{
    private readonly ConcurrentDictionary<string, IExternalSourceActivityReader> _readers = new();

    public void RegisterExternalSourceActivityReader(string timelineSourceName, IExternalSourceActivityReader reader)
    {
        _readers[timelineSourceName] = reader;
    }

    public IExternalSourceActivityReader GetExternalSourceActivityReader(string timelineSourceName)
        => timelineSourceName == null ? null : _readers.GetValueOrDefault(timelineSourceName);
}
