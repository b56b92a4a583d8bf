namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>
/// A day with active time. Start and end are times after midnight with the day start shift, so
/// they can pass 24 h; AwayTotalTime is the time between them that was not active.
/// </summary>
public record GetActiveTimeDay(
    Date Day,
    TimeSpan ActiveAverageStartTime,
    TimeSpan ActiveAverageEndTime,
    TimeSpan ActiveTotalTime,
    TimeSpan AwayTotalTime,
    int NoOfActiveUsers);
