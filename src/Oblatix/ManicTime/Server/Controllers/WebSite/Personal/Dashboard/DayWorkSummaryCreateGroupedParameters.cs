using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;

/// <summary>
/// Inputs of DayWorkSummary.CreateGrouped: the timelines, the days From to To (both included), the
/// users' work settings, what counts as active time and how timelines are grouped.
/// </summary>
public record DayWorkSummaryCreateGroupedParameters<TGroup>(
    ActivityTimeTimeline[] ActivityTimeTimelines,
    DateOnly From,
    DateOnly To,
    WorkSettingsByUserIdParameters WorkSettingsByUserIdParameters,
    ServerActiveTimeSettings ActiveTimeSettings,
    WorkTimelineGrouping<TGroup> Grouping);
