/*
 * Computes period totals from active-time days and leaves today out of both methods. Expected time
 * is a fixed per-day amount multiplied by the number of past days that have a duration, and actual
 * time sums each day's work time. Both return null when no day qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today
{
    public class WorktimeService
    {
        public static int? GetExpectedWorkTime(IEnumerable<GetActiveTimeDay> activeDays, double expectedUserWorkHoursInSeconds, bool shouldReturnZero = false)
        {
            // For example, three past days with a duration at 28800 seconds each give 86400; the
            // int cast truncates any fraction.
            var count = activeDays.Where(day => day.Day != Date.Today).Select(day => RangeService.GetDuration(day.ActiveAverageStartTime, day.ActiveAverageEndTime)).Where(duration => duration.HasValue).Count();

            if (count > 0)
            {
                return (int)(count * expectedUserWorkHoursInSeconds);
             }

            if (shouldReturnZero)
            {
                return 0;
            }


            return null;
        }

        public static int? GetTotalWorkTime(IEnumerable<GetActiveTimeDay> activeDays, ActiveTimeSource activeTimeSource)
        {
            // Materialised so that an empty set gives null below rather than a sum of 0.
            var workTime = activeDays.Where(day => day.Day != Date.Today).Select(day => RangeService.GetTotalWorkTime(day, activeTimeSource)).ToArray();

            if (workTime.Any())
            {
                return workTime.Sum();
            }

            return null;
        }
    }
}
