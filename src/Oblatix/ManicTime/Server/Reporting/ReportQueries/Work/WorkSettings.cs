/*
 * Builds per-user work settings for a reporting date range from one parameters object.
 * CreateByUserId keeps only leaves of the requested users and maps each leave day inside From..To
 * to its leave type. It clips the work-free days to the same range and pairs both with the shared
 * day start shift and expected work-day time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkSettings(
    IReadOnlyDictionary<DateOnly, LeaveType> Leaves,
    IReadOnlySet<DateOnly> WorkFreeDays,
    TimeSpanHours DayStartShift,
    TimeSpanSeconds ExpectedWorkDayWorkTime)
{
    /// <summary>
    /// Shared empty read-only map given to every user with no leave in range, so Leaves is never
    /// null.
    /// </summary>
    private static readonly IReadOnlyDictionary<DateOnly, LeaveType> NoLeaves =
        new ReadOnlyDictionary<DateOnly, LeaveType>(new Dictionary<DateOnly, LeaveType>());

    public static Dictionary<int, WorkSettings> CreateByUserId(WorkSettingsByUserIdParameters parameters)
    {
        var userIdSet = parameters.UserIds.ToHashSet();

        // A repeated leave type id throws here.
        var leaveTypeById = parameters.LeaveTypes
            .ToDictionary(
                a => a.Id);

        // Each leave is expanded into single days clipped to the range; a leave type id missing
        // from LeaveTypes throws. Of two leaves of one user on the same day, the first counts.
        var leavesByUserId = parameters.Leaves
            .Where(a => userIdSet.Contains(a.UserId))
            .SelectMany(
                a => a.From.Through(a.To).Where(c => c >= parameters.From && c <= parameters.To),
                (a, c) => new { a.UserId, Date = c, LeaveType = leaveTypeById[a.LeaveTypeId] })
            .GroupBy(a => a.UserId)
            .ToDictionary(
                a => a.Key,
                a => a.GroupBy(c => c.Date).ToDictionary(
                    c => c.Key,
                    d => d.First().LeaveType));
        
        // This clipped set is built once and shared by every user's settings.
        var workFreeDaysSet = parameters.WorkFreeDays
            .Where(a => a >= parameters.From && a <= parameters.To)
            .ToHashSet();

        // Keyed by the requested ids; a repeated user id makes ToDictionary throw
        // ArgumentException.
        return parameters.UserIds
            .ToDictionary(
                a => a,
                a => new WorkSettings(
                    leavesByUserId.GetValueOrDefault(a) ?? NoLeaves, 
                    workFreeDaysSet,
                    parameters.DayStartShift,
                    parameters.ExpectedWorkDayWorktime));
    }
}
