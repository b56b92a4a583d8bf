namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>
/// Null UserIds asks for every user.
/// </summary>
public record GetLastActiveTimeQuery(GroupByUnit GroupBy, int[]? UserIds);
