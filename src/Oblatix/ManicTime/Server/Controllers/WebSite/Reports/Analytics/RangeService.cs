using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Which days of a range are work days: not on a weekend and not work-free.
/// </summary>
public class RangeService
{
    private readonly IReadOnlySet<DateOnly> _workFreeDays;

    public RangeService(IReadOnlySet<DateOnly> workFreeDays)
    {
        _workFreeDays = workFreeDays;
    }

    public bool IsWorkFreeDay(Date date) => _workFreeDays.Contains(date.ToDateOnly());

    public bool IsWeekend(Date date) => date.ToDateOnly().IsWeekend();

    public bool IsWorkDay(Date date) => !IsWeekend(date) && !IsWorkFreeDay(date);

    /// <summary>
    /// Seconds from start to end; null when either is missing.
    /// </summary>
    public static int? GetDuration(int? startTime, int? endTime) => endTime - startTime;

    public static int? GetDuration(TimeSpan startTime, TimeSpan endTime)
        => GetDuration((int)startTime.TotalSeconds, (int)endTime.TotalSeconds);

    /// <summary>
    /// Seconds of work on the day: with tags as the source only the tagged active time counts,
    /// otherwise the whole time from start to end, away time included.
    /// </summary>
    public static int GetTotalWorkTime(GetActiveTimeDay day, ActiveTimeSource activeTimeSource)
        => (int)(activeTimeSource == ActiveTimeSource.Tag
            ? day.ActiveTotalTime
            : day.ActiveTotalTime + day.AwayTotalTime).TotalSeconds;
}
