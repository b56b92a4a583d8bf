namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

/// <summary>
/// The averages and totals over the rows of the start/end report; all null when no row has data.
/// </summary>
public class StartEndHeaderViewModel
{
    public int? AverageStartTime { get; set; }

    public int? AverageEndTime { get; set; }

    public int? AverageDuration { get; set; }

    public bool AverageStartTimeOk { get; set; }

    public bool AverageEndTimeOk { get; set; }

    public bool AverageDurationOk { get; set; }

    public bool RequiredPresenceEnabled { get; set; }

    public int? TotalEarlyLeave { get; set; }

    public int? TotalLateForWork { get; set; }

    public bool TotalEarlyLeaveOk { get; set; }

    public bool TotalLateForWorkOk { get; set; }
}
