using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Typed readers of the general and work-time settings.
/// </summary>
public static class WorkTimeSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";

    public static DayOfWeek GetGeneralFirstDayOfWeek(this IAppSettingsReader settings)
        => settings.Get<DayOfWeek?>("general.firstDayOfWeek") ?? DayOfWeek.Monday;

    /// <summary>
    /// Hours after midnight at which a day starts.
    /// </summary>
    public static int GetDayStartShift(this IAppSettingsReader settings)
        => settings.Get<int?>("general.dayStartShift") ?? 0;

    public static WorkTimeRequiredPresence GetWorkTimeRequiredPresence(this IAppSettingsReader settings)
        => settings.Get<WorkTimeRequiredPresence>("workTime.requiredPresence") ?? new WorkTimeRequiredPresence(false, null);

    public static WorkTimeExpectedWorkHours GetWorkTimeExpectedWorkHours(this IAppSettingsReader settings)
        => settings.Get<WorkTimeExpectedWorkHours>("workTime.expectedWorkHours") ?? new WorkTimeExpectedWorkHours(false, 8);

    public static ServerActiveTimeSettings GetWorkTimeActiveTime(this IAppSettingsReader settings)
        => settings.Get<ServerActiveTimeSettings>("workTime.activeTime")
           ?? new ServerActiveTimeSettings(ActiveTimeSource.ComputerUsageDetailed, ActiveTagsType.AllTags, Array.Empty<string>());

    public static List<CustomWorkTimeSetting> GetWorkTimeCustomWorkTime(this IAppSettingsReader settings)
        => settings.Get<List<CustomWorkTimeSetting>>(CustomWorkTimeKey) ?? new List<CustomWorkTimeSetting>();

    public static void SetWorkTimeCustomWorkTime(this AppSettingsUpdater updater, List<CustomWorkTimeSetting> customWorkTime)
        => updater.Set(CustomWorkTimeKey, customWorkTime);
}
