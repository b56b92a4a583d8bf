/*
 * Tracking section of the settings: the away threshold, the private-browsing and off-the-record
 * flags, and an optional schedule and optional lists.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class TrackingSettings
{
    public int AwayWhenInactiveFor { get; set; }
    public bool TrackPrivateBrowsing { get; set; }
    public bool AllowOffTheRecord { get; set; }
    public TrackingScheduleDto? Schedule { get; set; }
    public TrackingListsDto? TrackingLists { get; set; }
}
