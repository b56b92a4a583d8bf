using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// One activity of a timeline; IsActive is false for away time and null where the timeline does
/// not tell.
/// </summary>
public record ActivityTime(DateTimeSeconds StartTime, DateTimeSeconds EndTime, string Name, bool? IsActive);
