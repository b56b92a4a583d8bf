/*
 * Holds the table name under which custom work-time settings are kept.
 */
namespace Oblatix.ManicTime.Server.Settings;

public static class WorkTimeUtil
{
    public const string CustomWorkTimeSettingsTableName = "CustomWorkTimeSettings";
}
