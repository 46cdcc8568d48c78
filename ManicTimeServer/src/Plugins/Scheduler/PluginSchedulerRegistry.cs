/*
 * Keeps one recurring schedule per plug-in id in a concurrent dictionary. Registering an id again
 * replaces its schedule, and unregistering an unknown id does nothing. GetSchedules returns a new
 * list copied from the values at the time of the call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Plugins.Scheduler;

/// <summary>A plug-in's recurring job: run every Interval.</summary>
public record PluginSchedule(TimeSpan Interval, Func<CancellationToken, Task> RunAsync);

public class PluginSchedulerRegistry
{
    private readonly ConcurrentDictionary<string, PluginSchedule> _schedules = new();

    public void Register(string pluginId, PluginSchedule schedule)
    {
        _schedules[pluginId] = schedule;
    }

    public void Unregister(string pluginId)
    {
        _schedules.TryRemove(pluginId, out _);
    }

    public IReadOnlyList<PluginSchedule> GetSchedules => _schedules.Values.ToList();
}
