/*
 * Counts, among the given days, those whose average end falls before the required end or whose
 * average start falls after the required start, comparing seconds.
 */
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd
{
	public static class StartEndViewModelHelper
	{
		public static int GetTotalEarlyLeave(IEnumerable<GetActiveTimeDay> activeDays, int requiredPresenceTo)
		{
			// The comparison is strict: a day ending exactly at the bound is not early.
			return activeDays.Count(a => a.ActiveAverageEndTime.TotalSeconds < requiredPresenceTo);
		}

		public static int GetTotalLateForWork(IEnumerable<GetActiveTimeDay> activeDays, int requiredPresenceFrom)
		{
			return activeDays.Count(a => a.ActiveAverageStartTime.TotalSeconds > requiredPresenceFrom);
		}
	}
}
