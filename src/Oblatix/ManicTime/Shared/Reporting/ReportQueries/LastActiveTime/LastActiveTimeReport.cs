/*
 * Finds when each user was last active: it loads every timeline, keeps the computer-usage ones of
 * the asked users, fetches activity summaries for their publish keys, then maps each summary back
 * to its timeline's owner and takes the latest end time per owner. A user whose timelines give no
 * summary gets no group.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>
/// When each user's computer usage was last recorded, one group a user.
/// </summary>
public class LastActiveTimeReport
{
    private readonly ITimelineService _timelineService;
    private readonly IActivityReportDatabase _activityReportDatabase;

    public LastActiveTimeReport(ITimelineService timelineService, IActivityReportDatabase activityReportDatabase)
    {
        _timelineService = timelineService;
        _activityReportDatabase = activityReportDatabase;
    }

    public async Task<GetLastActiveTimeGroup[]> GetAsync(GetLastActiveTimeQuery query, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("LastActiveTimeReport.GetAsync"))
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            // Timelines match by schema type name; ToDictionary needs the kept publish keys to be
            // unique and throws on a duplicate.
            var timelineByPublishKey = timelines
                .Where(a => a.Schema.Type.Name == ChangeLogSchemas.ComputerUsage.Type.Name)
                .Where(a => query.UserIds == null || query.UserIds.Contains(a.OwnerId))
                .ToDictionary(a => a.PublishKey);

            var summaries = await _activityReportDatabase
                .GetTimelineActivitySummaries(timelineByPublishKey.Keys.ToArray(), cancellationToken)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            // The owner id becomes the group id as a string; the timelines of one owner, such as
            // one per device, fall into one group.
            return summaries
                .GroupBy(a => timelineByPublishKey[a.TimelinePublishKey].OwnerId)
                .Select(a => new GetLastActiveTimeGroup(a.Key.ToString(), a.Max(c => c.LastActivityEndTime.Value)))
                .ToArray();
        }
    }
}
