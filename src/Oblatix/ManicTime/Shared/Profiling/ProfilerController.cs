using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class ProfilerController
{
    /// <summary>
    /// Writes each task's run count and total time to the log, with the application's run time.
    /// </summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Profiler, application time " + getAppTime());
        foreach (var (name, (count, total)) in Profiler.Totals.OrderBy(a => a.Key))
        {
            ApplicationLog.WriteInfo($"Profiler: {name} x{count}, {total.TotalMilliseconds:0} ms");
        }
    }
}
