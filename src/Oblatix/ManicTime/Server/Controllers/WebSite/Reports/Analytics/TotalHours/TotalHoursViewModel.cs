/*
 * Summarises an active-days result into one row per group in result order. Each row carries total
 * work time and summed active-user days. Every group with activity gets the same expected work
 * time, found by counting work days in the filtered range.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours;

public class TotalHoursViewModel
{
    public string GroupId { get; set; }

    public string GroupName { get; set; }

    public int? TotalWorkTime { get; set; }

    public int? TotalWorkDays { get; set; }

    public int? ExpectedWorkTime { get; set; }

    public static TotalHoursViewModel[] CreateFromResult(
        ActiveDaysResult result,
        RangeService rangeService,
        double expectedUserWorkHours,
        DayOfWeek[] daysOfWeek,
        ActiveTimeSource activeTimeSource)
    {
        // Convert.ToInt32 rounds the double seconds to the nearest integer, for example 7.5 hours
        // becomes 27000.
        var expectedWorkHoursSeconds = Convert.ToInt32(TimeSpan.FromHours(expectedUserWorkHours).TotalSeconds);
        // The work days left after the weekday filter are multiplied by the daily seconds. For
        // example, 5 work days at 8 hours gives 5 × 28800 = 144000. The value is computed once and
        // shared by all groups.
        var expectedWorkTime = result.FromDate.Through(result.ToDate)
                                     .Where(a => daysOfWeek == null || daysOfWeek.Any(c => c == a.DayOfWeek))
                                     .Count(rangeService.IsWorkDay) *
                               expectedWorkHoursSeconds;

        var activeTimeGroupedByOwners = result.Groups
                                              .Select(a =>
                                                  {
                                                      var viewModel = new TotalHoursViewModel
                                                      {
                                                          GroupId = a.GroupId,
                                                          GroupName = a.GroupName
                                                      };

                                                      // A group without active days keeps null totals and
                                                      // a null expected time, not zeros.
                                                      if (!a.ActiveDays.Any())
                                                      {
                                                          return viewModel;
                                                      }

                                                      viewModel.TotalWorkTime = a.ActiveDays
                                                                            .Sum(d => RangeService.GetTotalWorkTime(d, activeTimeSource));
                                                      // Each active day adds its number of active users,
                                                      // so one day with 3 active users counts as 3 work
                                                      // days.
                                                      viewModel.TotalWorkDays = a.ActiveDays.Sum(f => f.NoOfActiveUsers);
                                                      viewModel.ExpectedWorkTime = expectedWorkTime;
                                                      return viewModel;
                                                  }
                                              )
                                              .ToArray();
        return activeTimeGroupedByOwners;
    }
}
