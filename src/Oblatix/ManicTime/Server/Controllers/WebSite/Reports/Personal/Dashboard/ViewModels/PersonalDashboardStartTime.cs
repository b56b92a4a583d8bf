namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;

/// <summary>
/// The start of work on a day, in seconds after midnight.
/// </summary>
public record PersonalDashboardStartTime(DateTime Date, int StartTime);
