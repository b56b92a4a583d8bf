using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public interface IActivityReportDatabase
{
    /// <summary>
    /// One summary a timeline that has activities.
    /// </summary>
    IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] timelinePublishKeys,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The activities that overlap from..to, grouped by timeline publish key, in the order of start.
    /// </summary>
    IAsyncEnumerable<IAsyncGrouping<string, ActivityTime>> GetActivityTimesAsync(string[] timelinePublishKeys,
        DateTimeSeconds from, DateTimeSeconds to, CancellationToken cancellationToken = default);
}
