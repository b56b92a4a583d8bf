/*
 * Holds one group's row of the start/end report: averaged start, end, active and away times,
 * expected presence and duration, and counts of early-leave and late days, with nulls where data
 * or settings are absent.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd
{
	public class StartEndItemViewModel
	{
		public string GroupId { get; set; }

		public string GroupName { get; set; }

		/// <summary>
		/// Seconds, truncated from the average of each active day's start.
		/// </summary>
		public int? AverageStartTime { get; set; }

		public int? AverageEndTime { get; set; }

		public int? AverageActiveTime { get; set; }

		public int? AverageAwayTime { get; set; }

		public int? Duration { get; set; }

		public int? ExpectedDuration { get; set; }

		public int? DaysEarlyLeave { get; set; }

		public int? DaysLateForWork { get; set; }

		public int? ExpectedStartTime { get; set; }

		public int? ExpectedEndTime { get; set; }

		public bool DataExists { get; set; }
	}
}
