namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today;

/// <summary>
/// Values follow declaration order; inserting a member renumbers those after it.
/// </summary>
public enum UserDayState
{
    Active,
    Away,
    Absent,
    Leave
}
