/*
 * Builds one row per calendar day for a single group's active-days result. Each row carries the
 * day's summed work time, or null when there is no activity, plus the expected seconds and
 * work-free and weekend flags from the range service.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours;

public class TotalHoursDetailsViewModel
{
    public DateTime Date { get; set; }

    public int? TotalWorkTime { get; set; }

    public int? ExpectedWorkTime { get; set; }

    public bool IsWorkFreeDay { get; set; }

    public bool IsWeekend { get; set; }

    public static TotalHoursDetailsViewModel[] CreateFromResult(
        ActiveDaysResult result,
        RangeService rangeService,
        double expectedUserWorkHours,
        DayOfWeek[] daysOfWeek,
        ActiveTimeSource activeTimeSource)
    {
        // Single throws when the result has no groups or more than one, so callers must query
        // exactly one group.
        var activeDayGroup = result.Groups.Single();
        var activeDays = activeDayGroup.ActiveDays;

        // A null daysOfWeek keeps every day in the range; otherwise only days whose weekday is
        // listed are kept.
        var allDays = result.FromDate.Through(result.ToDate)
            .Where(a => daysOfWeek == null || daysOfWeek.Any(c => c == a.DayOfWeek))
            .ToArray();

        var activeTimeDayViewModels = allDays.Select(a =>
            {
                var viewModel = new TotalHoursDetailsViewModel
                {
                    Date = a.StartDateTime(),
                    IsWorkFreeDay = rangeService.IsWorkFreeDay(a),
                    IsWeekend = rangeService.IsWeekend(a)
                };

                // Null rather than zero marks a day with no activity entry, so a day with no data
                // stays distinct from a day with zero time.
                if (!activeDays.Any(f => f.Day == a))
                {
                    viewModel.TotalWorkTime = null;
                }
                else
                {
                    // A day can have several entries, and their work times are added together.
                    viewModel.TotalWorkTime = activeDays.Where(t => t.Day == a).Sum(u => RangeService.GetTotalWorkTime(u, activeTimeSource));
                }

                // Every row gets the same expected value, weekends and work-free days included.
                // For example, 7.5 hours gives 27000 seconds.
                viewModel.ExpectedWorkTime = Convert.ToInt32(TimeSpan.FromHours(expectedUserWorkHours).TotalSeconds);
                return viewModel;
            })
            .ToArray();
        return activeTimeDayViewModels;
    }
}
