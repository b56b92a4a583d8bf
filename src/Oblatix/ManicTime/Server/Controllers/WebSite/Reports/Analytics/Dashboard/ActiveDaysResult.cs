using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>
/// The active days from FromDate to ToDate, both included, by group.
/// </summary>
public record ActiveDaysResult(Date FromDate, Date ToDate, ActiveDaysGroupViewModel[] Groups);
