/*
 * Builds a tree of timed tasks in an AsyncLocal, so each asynchronous flow has its own current
 * task. Starting a task makes it current and, unless it is a root, links it under the task that
 * was current. Disposing a task stops its clock and restores the task that was current before it.
 * A task without a parent writes its whole subtree as one log line. Info and Error add text to the
 * current task, or do nothing if there is none.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times nested tasks of the current asynchronous flow. A task started with NewTask is a profile of its own:
/// when it ends, the profile (its infos and its timed sub-tasks) is written to the log.
/// </summary>
public static class Profiler
{
    private static readonly AsyncLocal<ProfilerTask> Current = new();

    public static IDisposable NewTask(string name) => Start(name, null, true);

    public static IDisposable Task(string name, object data = null) => Start(name, data, false);

    public static void Info(string name, string value) => Current.Value?.Infos.Add($"{name}={value}");

    public static void Error(Exception exception, string message) => Current.Value?.Infos.Add($"{message}={exception.GetType().Name}: {exception.Message}");

    private static ProfilerTask Start(string name, object data, bool isRoot)
    {
        // A Task started with no enclosing task also gets a null parent, so it logs itself on
        // disposal just as NewTask does.
        var parent = isRoot ? null : Current.Value;
        // A NewTask started inside another task restores that outer task on disposal but is not
        // added to its children.
        var task = new ProfilerTask(name, data, parent, Current.Value);
        parent?.Children.Add(task);
        Current.Value = task;
        return task;
    }

    private sealed class ProfilerTask : IDisposable
    {
        private readonly string _name;
        private readonly object _data;
        private readonly ProfilerTask _parent;
        private readonly ProfilerTask _previous;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public ProfilerTask(string name, object data, ProfilerTask parent, ProfilerTask previous)
        {
            _name = name;
            _data = data;
            _parent = parent;
            _previous = previous;
        }

        public List<string> Infos { get; } = new();
        public List<ProfilerTask> Children { get; } = new();

        public void Dispose()
        {
            _stopwatch.Stop();
            Current.Value = _previous;
            if (_parent == null)
                ApplicationLog.LoggerFactory.CreateLogger("Profiler").LogInformation("{Profile}", Format());
        }

        private string Format()
        {
            var infos = Infos.Concat(_data == null ? Array.Empty<string>() : new[] { _data.ToString() });
            // This gives, for example, "Load 120 ms user=5 [Read 80 ms; Parse 30 ms]"; TrimEnd
            // drops the trailing space when there are no infos and no data.
            var text = $"{_name} {_stopwatch.ElapsedMilliseconds} ms {string.Join(" ", infos)}".TrimEnd();
            return Children.Count == 0 ? text : $"{text} [{string.Join("; ", Children.Select(c => c.Format()))}]";
        }
    }
}
