/*
 * Tracking schedule settings that hold the days with their tracking ranges.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

public class TrackingScheduleDto
{
    public Day[] Days { get; set; }
}
