namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Which timelines give a user's active time: computer usage, tags or both.
/// </summary>
public enum ActiveTimeSource
{
    ComputerUsageDetailed,
    Tag,
    Both
}
