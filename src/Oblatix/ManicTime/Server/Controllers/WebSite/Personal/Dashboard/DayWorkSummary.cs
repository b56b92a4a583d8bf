/*
 * Builds one summary per calendar day of a user's or a group's work. It holds the active
 * intervals, the tagged time and the expected hours, and derives work span, away time and overtime
 * from them. CreateGrouped turns raw timelines into WorkTimeline times per group and then calls
 * CreateMany. CreateMany splits those times by virtual day and calls Create once per date. Create
 * works out expected time and tagged active time before building the record.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;

/// <summary>
/// ActiveTimes is assumed to be in time order, because start and end come from its first and last
/// items.
/// </summary>
public record DayWorkSummary(
    DateOnly Date,
    bool IsWorkFreeDay,
    LeaveType LeaveType,
    bool IsBetweenFirstAndLastActivityDate,
    TimeSpanSeconds ExpectedWorkTime,
    TimeSpanSeconds? TaggedActiveTime,
    Interval<TimeOnlySeconds>[] ActiveTimes
)
{
    public TimeOnlySeconds? ActiveStart { get; } = ActiveTimes.FirstOrDefault()?.Start;

    public TimeOnlySeconds? ActiveEnd { get; } = ActiveTimes.LastOrDefault()?.End;

    /// <summary>
    /// An interval whose End equals its Start counts as a whole day of 86400 seconds rather than
    /// zero.
    /// </summary>
    public TimeSpanSeconds ActiveTime { get; } =
            (TimeSpanSeconds)
            ActiveTimes.Sum(a => (long)(a.End == a.Start ? new TimeSpanSeconds(86400L) : a.End - a.Start));

    public bool IsWeekend => Date.IsWeekend();

    public bool ShouldBeAtWork => LeaveType == null && !IsWorkFreeDay && !IsWeekend;

    /// <summary>
    /// This is the span from the first active start to the last active end, with the same whole-day
    /// rule when the two are equal. Example: intervals 09:00–12:00 and 13:00–17:00 give WorkTime 8h
    /// and ActiveTime 7h, so AwayTime is 1h.
    /// </summary>
    public TimeSpanSeconds WorkTime => ActiveStart is TimeOnlySeconds activeStart && ActiveEnd is TimeOnlySeconds activeEnd
            ? (activeEnd != activeStart ? activeEnd - activeStart : new TimeSpanSeconds(86400L))
            : (TimeSpanSeconds)0L;

    public TimeSpanSeconds AwayTime => WorkTime - ActiveTime;

    /// <summary>
    /// This can be negative. With 6h of work against 8h expected, Overtime is -2h.
    /// </summary>
    public TimeSpanSeconds Overtime => WorkTime - ExpectedWorkTime;

    /// <summary>
    /// This is null when tagged times were not supplied, which keeps "unknown" apart from zero.
    /// </summary>
    public TimeSpanSeconds? UntaggedActiveTime => TaggedActiveTime is TimeSpanSeconds taggedActiveTime
        ? ActiveTime - taggedActiveTime
        : null;

    public static DayWorkSummary Create(
        DateOnly date,
        bool isWorkFreeDay,
        LeaveType leaveType,
        bool isBetweenFirstAndLastActivityDate,
        TimeSpanSeconds expectedWorkDayWorkTime,
        Interval<TimeOnlySeconds>[] activeTimes,
        Interval<TimeOnlySeconds>[]? taggedTimes)
    {
        if (activeTimes == null)
            throw new ArgumentNullException(nameof(activeTimes));

        // Unlike the ShouldBeAtWork property, this also requires the date to fall within the
        // user's activity range. Days outside that range therefore expect zero work time.
        var shouldBeAtWork =
            leaveType == null &&
            !isWorkFreeDay &&
            !date.IsWeekend() &&
            isBetweenFirstAndLastActivityDate;

        var expectedTotalWorkTime = shouldBeAtWork ? expectedWorkDayWorkTime : (TimeSpanSeconds)0L;

        // The lengths of the intervals in each Item2 returned by IntervalIntersections are summed.
        // A null taggedTimes gives null rather than zero.
        var taggedActiveTime = taggedTimes != null
            ? (TimeSpanSeconds?)
                activeTimes.IntervalIntersections(
                    taggedTimes,
                    a => a.Start,
                    a => a.End)
                .SelectMany(a => a.Item2)
                .Sum(a => (long)(a.End - a.Start))
            : null;

        return new DayWorkSummary(
            date,
            isWorkFreeDay,
            leaveType,
            isBetweenFirstAndLastActivityDate,
            expectedTotalWorkTime,
            taggedActiveTime,
            activeTimes);
    }


    public static IEnumerable<DayWorkSummary> CreateMany(
        WorkTimelineTimes timelineTimes,
        DateOnly from,
        DateOnly to,
        WorkSettings workSettings)
    {
        // Intervals are keyed by virtual day, so a DayStartShift can move early-morning activity
        // onto the previous date.
        var activeTimesByDay = timelineTimes.ActiveTimes
            .GetTimeIntervalsByVirtualDay(workSettings.DayStartShift)
            .ToDictionary(a => a.Key, a => a.Value);

        // If the timeline has no tagged times, this stays null, and every day then gets null
        // tagged time instead of an empty array.
        var taggedTimesByDay = timelineTimes.TaggedTimes
            ?.GetTimeIntervalsByVirtualDay(workSettings.DayStartShift)
            .ToDictionary(a => a.Key, a => a.Value);

        // The dictionaries above are built eagerly, but the per-day summaries are only created
        // when the result is enumerated. Days with no activity get an empty array.
        var days = from.Through(to)
            .Select(a => new
            {
                Date = a,
                IsWorkFreeDate = workSettings.WorkFreeDays.Contains(a),
                LeaveType = workSettings.Leaves.GetValueOrDefault(a),
                ActiveTimes = activeTimesByDay.GetValueOrDefault(a) ?? Array.Empty<Interval<TimeOnlySeconds>>(),
                TaggedTimes = taggedTimesByDay is not null
                    ? taggedTimesByDay.GetValueOrDefault(a) ?? Array.Empty<Interval<TimeOnlySeconds>>()
                    : null,
                IsBetweenFirstAndLastActivityDate = a >= timelineTimes.FirstActivityStartDate && a <= timelineTimes.LastActivityEndDate
            })
            .Select(a => Create(
                a.Date,
                a.IsWorkFreeDate,
                a.LeaveType,
                a.IsBetweenFirstAndLastActivityDate,
                workSettings.ExpectedWorkDayWorkTime,
                a.ActiveTimes,
                a.TaggedTimes));

        return days;
    }

    public static Dictionary<TGroup, DayWorkSummary[]> CreateGrouped<TGroup>(
        DayWorkSummaryCreateGroupedParameters<TGroup> parameters)
    {
        var workSettingsByUserId = WorkSettings.CreateByUserId(parameters.WorkSettingsByUserIdParameters);

        // Each timeline is built with its owner's day shift. The times of all timelines in a group
        // are then joined and summarised using the settings of the user that Grouping maps the
        // group key to.
        var grouped = parameters.ActivityTimeTimelines
            .Select(a => WorkTimeline.Create(a, workSettingsByUserId[a.OwnerId].DayStartShift, parameters.ActiveTimeSettings))
            .GroupBy(parameters.Grouping.GetGroup)
            .ToDictionary(
                a => a.Key,
                a => CreateMany(a.Select(c => c.Times).ToArray().JoinTimes(), parameters.From, parameters.To, workSettingsByUserId[parameters.Grouping.GetUserId(a.Key)]).ToArray());

        return grouped;
    }
}
