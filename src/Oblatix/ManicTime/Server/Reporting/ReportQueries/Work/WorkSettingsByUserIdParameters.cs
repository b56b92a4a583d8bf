/*
 * Holds the inputs CreateByUserId turns into settings; From and To are inclusive bounds for leaves
 * and work-free days.
 */
using System;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkSettingsByUserIdParameters(
    int[] UserIds,
    DateOnly From,
    DateOnly To,
    TimeSpanHours DayStartShift,
    TimeSpanSeconds ExpectedWorkDayWorktime,
    DateOnly[] WorkFreeDays,
    Leave[] Leaves,
    LeaveType[] LeaveTypes);
