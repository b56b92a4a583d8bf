/*
 * Builds the personal dashboard progress figures for one day from a set of per-day work summaries.
 * Create takes the summary for the requested date to get today's start, end and active time. It
 * averages the other worked days inside the window from GetDataDateInterval. Required presence
 * times are shifted by the day start shift, and the start times of worked days are listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;

public record PersonalDashboardProgressViewModel(
    int? StartTime,
    int? EndTime,
    int? ExpectedUserWorkHoursInSeconds,
    int? ActiveTimeInSeconds,
    int? RequiredPresenceFromInSeconds,
    int? RequiredPresenceToInSeconds,
    int? AvgWorktime,
    int? LongestAtWork,
    DateTime? AvgFromDate,
    DateTime? AvgToDate,
    PersonalDashboardStartTime[] StartTimes
)
{
    /// <summary>
    /// The window spans the 60 days before the date plus the date itself, and Create filters it
    /// with inclusive bounds on both ends.
    /// </summary>
    public static Interval<DateOnly> GetDataDateInterval(DateOnly date)
    {
        // Aggregate data for the last 60 days
        return Interval.Create(date.AddDays(-60), date);
    }

    public static PersonalDashboardProgressViewModel Create(
        DateOnly date,
        int dayStartShift,
        double? expectedWorkHoursPerDay,
        TimeOnly? requiredStartTimeOfDay,
        TimeOnly? requiredEndTimeOfDay,
        DayWorkSummary[] daySummaries
    )
    {
        var interval = GetDataDateInterval(date);

        // Throws if no summary matches the date, so callers must include the requested day in
        // daySummaries.
        var currentDaySummary = daySummaries.First(a => a.Date == date);

        var averageSummaries = daySummaries
            .Where(a => a != currentDaySummary
                        && a.Date >= interval.Start
                        && a.Date <= interval.End)
            .ToArray();

        var startTime = (int?)currentDaySummary.ActiveStart?.ToTimeSpan().TotalSeconds;
        var endTime = (int?)currentDaySummary.ActiveEnd?.ToTimeSpan().TotalSeconds;

        // Hours become seconds, for example 7.5 hours gives 27000, and a null setting stays null.
        var expectedUserWorkHoursInSeconds = (int?)(expectedWorkHoursPerDay * (60 * 60));

        // Reported as null when the day has no active start, even if WorkTime is nonzero.
        var activeTimeInSeconds = currentDaySummary.ActiveStart != null
            ? (int?)currentDaySummary.WorkTime
            : null;

        var requiredPresenceFromInSeconds = (int?)(
            requiredStartTimeOfDay == null
                ? (double?)null
                : TimeShiftHelper.AsShiftedStartTime(requiredStartTimeOfDay.Value.ToTimeSpan(), dayStartShift).TotalSeconds);

        var requiredPresenceToInSeconds = (int?)(
            requiredEndTimeOfDay == null
                ? (double?)null
                : TimeShiftHelper.AsShiftedStartTime(requiredEndTimeOfDay.Value.ToTimeSpan(), dayStartShift).TotalSeconds);

        // Only days with positive work time count, and if none remain, the nullable Average, Max
        // and Min below all return null, leaving the average, longest time and date range empty.
        var avgWorkTimeSummaries = averageSummaries
            .Where(a => a.WorkTime > 0)
            .ToArray();

        // Calculate the average
        var avgWorktime = (int?)avgWorkTimeSummaries.Average(a => (double?)(long)a.WorkTime);

        var longestAtWork = avgWorkTimeSummaries.Max(a => (int?)a.WorkTime);

        var avgFromDate = avgWorkTimeSummaries.Min(a => (DateOnly?)a.Date)?.StartDateTime(TimeSpan.Zero);
        var avgToDate = avgWorkTimeSummaries.Max(a => (DateOnly?)a.Date)?.StartDateTime(TimeSpan.Zero);

        // Today joins the start-time list only once it has work time, so a day without work adds
        // no entry.
        IEnumerable<DayWorkSummary> summariesUsedForStartAndEndTime =
            currentDaySummary.WorkTime > 0
                ? avgWorkTimeSummaries.Concat(new[] { currentDaySummary })
                : avgWorkTimeSummaries;

        var startTimes = summariesUsedForStartAndEndTime
            .Select(a =>
                new PersonalDashboardStartTime(
                    a.Date.StartDateTime(TimeSpan.Zero),
                    a.ActiveStart == null ? 0 : (int)a.ActiveStart.Value.ToTimeSpan().TotalSeconds
                )
            )
            .ToArray();

        return new PersonalDashboardProgressViewModel(
            startTime,
            endTime,
            expectedUserWorkHoursInSeconds,
            activeTimeInSeconds,
            requiredPresenceFromInSeconds,
            requiredPresenceToInSeconds,
            avgWorktime,
            longestAtWork,
            avgFromDate,
            avgToDate,
            startTimes
        );
    }
}
