using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class WorkTimeSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";

    public static List<CustomWorkTimeSetting> GetWorkTimeCustomWorkTime(this IAppSettingsReader settings)
        => settings.Get<List<CustomWorkTimeSetting>>(CustomWorkTimeKey) ?? new List<CustomWorkTimeSetting>();

    public static void SetWorkTimeCustomWorkTime(this AppSettingsUpdater updater, List<CustomWorkTimeSetting> customWorkTime)
        => updater.Set(CustomWorkTimeKey, customWorkTime);
}

/// <summary>
/// A custom work time entry; UserAdded is the user who added it. Its other values are kept as read.
/// </summary>
public class CustomWorkTimeSetting
{
    public int? UserAdded { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; }
}
