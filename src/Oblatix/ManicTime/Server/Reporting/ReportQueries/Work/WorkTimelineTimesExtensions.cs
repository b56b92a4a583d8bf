using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public static class WorkTimelineTimesExtensions
{
    /// <summary>
    /// The times of several timelines as one: from the first start to the last end, with the
    /// overlapping intervals joined.
    /// </summary>
    public static WorkTimelineTimes JoinTimes(this WorkTimelineTimes[] times)
        => new(
            times.Min(a => a.FirstActivityStartDate),
            times.Max(a => a.LastActivityEndDate),
            times.SelectMany(a => a.ActiveTimes).JoinIntervals(a => a.Start).ToArray(),
            times.SelectMany(a => a.TaggedTimes).JoinIntervals(a => a.Start).ToArray());
}
