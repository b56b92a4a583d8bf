/*
 * Loads the activity timelines for the date range, then work settings and users for just the
 * owners found, and has DayWorkSummary group the days by user. Each group lists the days with any
 * active time and, separately, those of them where ShouldBeAtWork holds. Users without timelines
 * in range get no group, and an empty onlyUserIds yields no groups at all.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>
/// Each user's days with active time, one group a user, named by the user's display name; of the
/// given users, else of every user.
/// </summary>
public class ActiveDaysReport
{
    private readonly ActivityTimeTimelineReader _activityTimeTimelineReader;
    private readonly WorkSettingsParametersReader _workSettingsParametersReader;
    private readonly IUserDatabase _userDatabase;
    private readonly GlobalAppSettings _appSettings;

    public ActiveDaysReport(
        ActivityTimeTimelineReader activityTimeTimelineReader,
        WorkSettingsParametersReader workSettingsParametersReader,
        IUserDatabase userDatabase,
        GlobalAppSettings appSettings)
    {
        _activityTimeTimelineReader = activityTimeTimelineReader;
        _workSettingsParametersReader = workSettingsParametersReader;
        _userDatabase = userDatabase;
        _appSettings = appSettings;
    }

    public async Task<ActiveDaysResult> GetAsync(Date fromDate, Date toDate, int[]? onlyUserIds = null, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("ActiveDaysReport.GetAsync"))
        {
            var from = fromDate.ToDateOnly();
            var to = toDate.ToDateOnly();
            // A null onlyUserIds puts no owner filter on the query; an array keeps only the
            // timelines owned by those ids.
            var timelines = await _activityTimeTimelineReader
                .GetAsync(new ActivityTimeTimelineQuery(from, to, onlyUserIds == null ? null : a => onlyUserIds.Contains(a.OwnerId)), cancellationToken)
                .ConfigureAwait(false);
            // Later lookups use only owners that actually have timelines, so a requested user
            // without any is left out.
            var userIds = timelines.Select(a => a.OwnerId).Distinct().ToArray();
            var workSettingsParameters = await _workSettingsParametersReader
                .GetByUserAsync(new WorkSettingsParametersQuery(userIds, from, to), cancellationToken)
                .ConfigureAwait(false);
            var users = await _userDatabase.GetUsersAsync(cancellationToken, userIds).ConfigureAwait(false);

            // Both settings come from one snapshot taken once per call.
            var snapshot = _appSettings.GetSnapshot();
            var dayStartShift = snapshot.GetDayStartShift();
            var summariesByUser = DayWorkSummary.CreateGrouped(new DayWorkSummaryCreateGroupedParameters<int>(
                timelines,
                from,
                to,
                workSettingsParameters,
                snapshot.GetWorkTimeActiveTime(),
                WorkTimelineGrouping.ByUser));

            var groups = summariesByUser
                .Select(userSummaries =>
                {
                    // A day counts when it has at least one active time; the same array feeds both
                    // lists, so the second list is a subset of the first.
                    var activeDays = userSummaries.Value.Where(day => day.ActiveTimes.Any()).ToArray();
                    // The group id is the user id as text, for example 7 gives "7"; the display
                    // name is null when the user is not found.
                    return new ActiveDaysGroupViewModel(
                        userSummaries.Key.ToString(),
                        users.FirstOrDefault(user => user.UserId == userSummaries.Key)?.DisplayName,
                        activeDays.Select(day => CreateDay(day, dayStartShift)).ToArray(),
                        activeDays.Where(day => day.ShouldBeAtWork).Select(day => CreateDay(day, dayStartShift)).ToArray());
                })
                .ToArray();

            return new ActiveDaysResult(fromDate, toDate, groups);
        }
    }

    /// <summary>
    /// ActiveStart.Value is read only for days that passed the ActiveTimes.Any() filter in
    /// GetAsync. The start is shifted by the day start shift, and the end is that start plus the
    /// work time, so 28800 seconds of work end 8 hours after the shifted start; each day counts one
    /// active user.
    /// </summary>
    private static GetActiveTimeDay CreateDay(DayWorkSummary summary, int dayStartShift)
    {
        var start = TimeShiftHelper.AsShiftedStartTime(summary.ActiveStart.Value.ToTimeSpan(), dayStartShift);
        return new GetActiveTimeDay(
            new Date(summary.Date),
            start,
            start + TimeSpan.FromSeconds(summary.WorkTime),
            TimeSpan.FromSeconds(summary.ActiveTime),
            TimeSpan.FromSeconds(summary.AwayTime),
            NoOfActiveUsers: 1);
    }
}
