using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// The first start and the last end of all of a timeline's activities.
/// </summary>
public record TimelineActivitySummary(
    string TimelinePublishKey,
    DateTimeSeconds FirstActivityStartTime,
    DateTimeSeconds LastActivityEndTime);
