/*
 * Assembles the parameters a per-user work report needs for one date range: the work-free days and
 * leaves that touch the range, all leave types, the day start shift and the expected daily work
 * hours from a settings snapshot. GetByUserAsync loads everything in full and filters it in
 * memory.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public class WorkSettingsParametersReader
{
    private readonly LeaveDatabase _leaveDatabase;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly WorkFreeDaysService _workFreeDayService;
    private readonly GlobalAppSettings _appSettings;

    public WorkSettingsParametersReader(
        LeaveDatabase leaveDatabase,
        LeaveTypeDatabase leaveTypeDatabase,
        WorkFreeDaysService workFreeDayService, 
        GlobalAppSettings appSettings)
    {
        _leaveDatabase = leaveDatabase;
        _leaveTypeDatabase = leaveTypeDatabase;
        _workFreeDayService = workFreeDayService;
        _appSettings = appSettings;
    }

    public async Task<WorkSettingsByUserIdParameters> GetByUserAsync(
        WorkSettingsParametersQuery query,
        CancellationToken cancellationToken = default)
    {
        var freeDays = await _workFreeDayService.GetAsync(cancellationToken);
        // Keeps free days inside the inclusive range; with From and To on the same date, only that
        // date's free day survives.
        var workFreeDays = freeDays.Select(a => a.Date).Where(a => a >= query.From && a <= query.To).ToArray();
        var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Keeps every leave that overlaps the range, not only those wholly inside it: a leave from
        // the 1st to the 5th passes a query from the 4th to the 10th.
        var leavesArray = leaves.Where(a => a.From <= query.To && a.To >= query.From).ToArray();

        var snapshot = _appSettings.GetSnapshot();
        var expectedWorkHours = snapshot.GetWorkTimeExpectedWorkHours();

        return new WorkSettingsByUserIdParameters(
            query.UserIds,
            query.From,
            query.To,
            snapshot.GetDayStartShift(),
            expectedWorkHours.Enabled ? TimeSpan.FromHours(expectedWorkHours.Hours) : 0.Seconds(),
            workFreeDays,
            leavesArray,
            leaveTypes);
    }
}
