/*
 * Serves a signed-in user's "today" analytics for one day and a team or user selection. It reads
 * one settings snapshot and takes every work-time setting from it. The common report query from
 * AnalyticsService is built first, because its user IDs limit the active-days report and it feeds
 * the last-active-time query. Leave entries, leave types, the range service and client states that
 * have a running stopwatch are gathered alongside. Everything then goes to
 * TodayAllViewModel.CreateFromResult, which shapes the response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.CurrentUserReports;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today;

[Route("ui-api/analytics/todayAll")]
public class TodayAllController : Controller
{
    private readonly ActiveDaysReport _activeDaysReport;
    private readonly AnalyticsService _analyticsService;
    private readonly LastActiveTimeReport _lastActiveTimeReport;
    private readonly ClientStateContainer _clientStateContainer;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;

    public TodayAllController(
        ActiveDaysReport activeDaysReport,
        AnalyticsService analyticsService,
        LastActiveTimeReport lastActiveTimeReport,
        ClientStateContainer clientStateContainer,
        RangeServiceProvider rangeServiceProvider,
        GlobalAppSettings globalAppSettings,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase)
    {
        _activeDaysReport = activeDaysReport;
        _analyticsService = analyticsService;
        _lastActiveTimeReport = lastActiveTimeReport;
        _clientStateContainer = clientStateContainer;
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
    }

    /// <summary>
    /// teamId, userIds and dayDate come from the query string, and any of them may be missing.
    /// </summary>
    [Authorize]
    [HttpGet("")]
    public async Task<object> Get(int? teamId, string[] userIds, string dayDate, CancellationToken cancellationToken)
    {
        // A missing or empty dayDate means today; any other value is parsed with the ToDate
        // extension.
        var toDate = string.IsNullOrEmpty(dayDate)
            ? Date.Today
            : dayDate.ToDate();

        var settingSnapshot = _globalAppSettings.GetSnapshot();

        var firstDayOfWeek = settingSnapshot.GetGeneralFirstDayOfWeek();
        var weekDate = toDate.WeekStartDate(firstDayOfWeek);
        var monthDate = toDate.MonthStartDate();

        // Taking the earlier start makes the queried range cover both the whole current week and
        // the whole current month up to toDate. For example, if toDate is Thursday the 2nd and
        // weeks start on Monday, the week began on the 29th of the previous month, so fromDate is
        // the 29th rather than the 1st.
        var fromDate = weekDate < monthDate ? weekDate : monthDate;

        var groupTypes = _analyticsService.GetActiveTimeReportGroupTypes();

        var commonReportQuery = await _analyticsService.CreateReportQueryAsync(groupTypes, teamId, userIds, cancellationToken);

        // Active days are limited to the users of the team or user query.
        var result = await _activeDaysReport.GetAsync(fromDate: fromDate, toDate, commonReportQuery.UserIds, cancellationToken: cancellationToken);

        // Reusing the common query keeps the last-active times to the same users, grouped one row
        // per user.
        var lastActiveTimeQuery = _analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.User, commonReportQuery);

        var lastActiveTimeResult = await _lastActiveTimeReport.GetAsync(lastActiveTimeQuery, cancellationToken);

        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken);

        // These per-user overrides are passed next to the global required-presence and
        // expected-hours values, which serve as the defaults.
        var workTimeCustomExpectedPresenceOverrides = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settingSnapshot);
        var workTimeCustomWorkingHoursOverrides = CustomWorkTimeSettingsHelper.GetExpectedWorkHoursByUser(settingSnapshot);

        var requiredPresence = settingSnapshot.GetWorkTimeRequiredPresence();

        // UserIds stays at its default instead of the query's user IDs, and both dates are toDate,
        // so leaves are requested for that single day only.
        var leaves = await _leaveService.GetAsync(
            new LeaveQuery(
                UserIds: default,
                FromDate: toDate.ToDateOnly(),
                ToDate: toDate.ToDateOnly()), cancellationToken).ConfigureAwait(false);

        var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // The required presence start is turned into seconds, adjusted by the day start shift. The
        // stopwatch list is a filtered snapshot of client states taken at request time.
        return TodayAllViewModel.CreateFromResult(
            toDate,
            weekDate,
            monthDate,
            result,
            lastActiveTimeResult,
            requiredPresence.Enabled,
            requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(settingSnapshot.GetDayStartShift()),
            settingSnapshot.GetWorkTimeExpectedWorkHours().Hours,
            _clientStateContainer.GetAll().Where(a => a.StopwatchState != null).ToArray(),
            rangeService,
            expectedPresenceByUser: workTimeCustomExpectedPresenceOverrides,
            expectedWorkHoursByUser: workTimeCustomWorkingHoursOverrides,
            activeTimeSource: settingSnapshot.GetWorkTimeActiveTime().Source,
            leaves: leaves,
            leaveTypes: leaveTypes);
    }
}
