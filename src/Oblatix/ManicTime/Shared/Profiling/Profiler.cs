/*
 * Keeps process-wide run counts and total times per task name in a concurrent dictionary, which
 * ProfilerController.Stop reads out. A task is timed from construction to Dispose, so it belongs
 * around the work in a using block.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times named tasks; each disposal adds one run and its time to the task's totals.
/// </summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    public static IDisposable Task(string name, string? details = null) => new ProfilerTask(name);

    public static IDisposable NewTask(string name) => new ProfilerTask(name);

    private sealed class ProfilerTask : IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public ProfilerTask(string name) => _name = name;

        public void Dispose()
        {
            _stopwatch.Stop();
            // Runs of 3 ms and 5 ms under one name add up to (2, 8 ms).
            Totals.AddOrUpdate(_name, (1, _stopwatch.Elapsed), (_, a) => (a.Count + 1, a.Total + _stopwatch.Elapsed));
        }
    }
}
