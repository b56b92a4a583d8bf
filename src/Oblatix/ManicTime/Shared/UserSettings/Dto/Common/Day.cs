/*
 * Settings entry for one day: a day-of-week number and the time ranges in which tracking is
 * enabled.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

public class Day
{
    public Day()
    {
    }

    public Day(int dayOfWeek, TrackingEnabledDto[] trackingEnabled)
    {
        DayOfWeek = dayOfWeek;
        TrackingEnabled = trackingEnabled;
    }

    public int DayOfWeek { get; set; }
    public TrackingEnabledDto[] TrackingEnabled { get; set; }
}
