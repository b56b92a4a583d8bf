using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>
/// A group's days with active time; WorkedWorkDays are those of them on which the group should
/// have been at work (no weekend, work-free day or leave).
/// </summary>
public record ActiveDaysGroupViewModel(
    string GroupId,
    string GroupName,
    GetActiveTimeDay[] ActiveDays,
    GetActiveTimeDay[] WorkedWorkDays);
