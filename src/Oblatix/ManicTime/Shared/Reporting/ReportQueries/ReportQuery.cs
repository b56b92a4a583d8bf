namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>
/// What a report may be grouped by and the users it covers; null UserIds covers every user.
/// </summary>
public record ReportQuery(GroupByUnit[] GroupTypes, int[]? UserIds);
