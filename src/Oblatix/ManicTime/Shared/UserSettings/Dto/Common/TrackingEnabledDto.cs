/*
 * One tracking range of a day, with From and To kept as strings in the settings format and not
 * parsed here.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

public class TrackingEnabledDto
{
    public TrackingEnabledDto()
    {
    }

    public TrackingEnabledDto(string from, string to)
    {
        From = from;
        To = to;
    }

    /// <summary>
    /// Time of day, "hh:mm".
    /// </summary>
    public string From { get; set; }
    public string To { get; set; }
}
