/*
 * Loads activity times for report timelines within a date range, along with each timeline's owner,
 * environment, schema type name and first and last activity times. GetAsync takes the timelines
 * from the timeline service and filters them. It turns the dates into real start and end times
 * using the configured day start shift. It then asks the activity report database for per-timeline
 * summaries and for activity times, and joins the three sources by publish key.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work
{
	public record ActivityTimeTimeline(
		int OwnerId,
		string EnvironmentId,
		string SchemaName,
		DateTimeSeconds FirstActivityStartTime,
		DateTimeSeconds LastActivityEndTime,
		ActivityTime[] ActivityTimes);

	public record ActivityTimeTimelineQuery(
		DateOnly From,
		DateOnly To,
		Func<Timeline, bool>? Filter);

	public class ActivityTimeTimelineReader
	{
		private readonly IActivityReportDatabase _activityReportDatabase;
		private readonly ITimelineService _timelineService;
		private readonly GlobalAppSettings _appSettings;

		//
		// Constructor
		//

		public ActivityTimeTimelineReader(IActivityReportDatabase activityReportDatabase,
			ITimelineService timelineService, GlobalAppSettings appSettings)
		{
			_activityReportDatabase = activityReportDatabase;
			_timelineService = timelineService;
			_appSettings = appSettings;
		}

		//
		// Methods
		//

		public async Task<ActivityTimeTimeline[]> GetAsync(ActivityTimeTimelineQuery query,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			// Only the day start shift is read from this snapshot.
			var appSettingsSnapshot = _appSettings.GetSnapshot();

			var timelines = await _timelineService.GetTimelinesAsync(cancellationToken)
				.ConfigureAwait(continueOnCapturedContext: false);

			// A null Filter keeps every timeline. ToDictionary throws if two kept timelines share
			// a publish key.
			var timelineByPublishKey = timelines.Where(a => query.Filter?.Invoke(a) ?? true)
				.ToDictionary(a => a.PublishKey);

			// With no timelines left, neither database query runs and an empty array is returned.
			if (!timelineByPublishKey.Any())
			{
				return Array.Empty<ActivityTimeTimeline>();
			}
			var timelinePublishKeys = timelineByPublishKey.Keys.ToArray();

			TimeSpanHours dayStartShift = (TimeSpanHours)appSettingsSnapshot.GetDayStartShift();
			// The range starts at the shifted real start of the From day and ends at the shifted
			// real end of the To day, so both dates are fully covered.
			DateTimeSeconds from = query.From.RealDayStartTime(dayStartShift);
			DateTimeSeconds to = query.To.RealDayEndTime(dayStartShift);

			var activitySummaryByTimelinePublishKey = await _activityReportDatabase
				.GetTimelineActivitySummaries(timelinePublishKeys, cancellationToken)
				.ToDictionaryAsync(a => a.TimelinePublishKey, cancellationToken: cancellationToken)
				.ConfigureAwait(continueOnCapturedContext: false);

			// Each group's key is a publish key. It is mapped back to its Timeline object so the
			// result can read the owner, environment and schema.
			var activityTimesByTimeline = await _activityReportDatabase
				.GetActivityTimesAsync(timelinePublishKeys, from, to, cancellationToken)
				.ToDictionaryAwaitAsync(
					a => ValueTask.FromResult(timelineByPublishKey[a.Key]),
					a => a.ToArrayAsync(cancellationToken),
					cancellationToken)
				.ConfigureAwait(continueOnCapturedContext: false);

			return activityTimesByTimeline
				.Select(a => new { a.Key, a.Value, Summary = activitySummaryByTimelinePublishKey.GetValueOrDefault(a.Key.PublishKey) })
				.Where(a => a.Summary != null)
				.Select(a => new ActivityTimeTimeline(
					OwnerId: a.Key.OwnerId,
					EnvironmentId: a.Key.EnvironmentId,
					SchemaName: a.Key.Schema.Type.Name,
					FirstActivityStartTime: a.Summary.FirstActivityStartTime,
					LastActivityEndTime: a.Summary.LastActivityEndTime,
					ActivityTimes: a.Value))
				.ToArray();
		}
	}
}
