using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShift;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>
/// The custom work times of the settings by user, in seconds; when several name one user, the last
/// one wins.
/// </summary>
public static class CustomWorkTimeSettingsHelper
{
    /// <summary>
    /// Required presence from and to, as seconds after midnight with the day start shift, of the
    /// users whose custom work time sets both.
    /// </summary>
    public static Dictionary<int, Tuple<int, int>> GetExpectedPresenceByUser(IAppSettingsReader settings)
    {
        var dayStartShift = settings.GetDayStartShift();
        return GetByUser(settings, a => a.RequiredPresenceFrom != null && a.RequiredPresenceTo != null,
            a => Tuple.Create(
                a.RequiredPresenceFrom.StartTimeSpanToSecondsWithDayStartShift(dayStartShift).Value,
                a.RequiredPresenceTo.StartTimeSpanToSecondsWithDayStartShift(dayStartShift).Value));
    }

    public static Dictionary<int, int> GetExpectedWorkHoursByUser(IAppSettingsReader settings)
        => GetByUser(settings, a => a.ExpectedWorkHours != null,
            a => Convert.ToInt32(TimeSpan.FromHours(a.ExpectedWorkHours.Value).TotalSeconds));

    /// <summary>
    /// The user's own required presence, else the general from and to.
    /// </summary>
    public static Tuple<int?, int?> GetRequiredPresenceForUser(int userId, int? requiredPresenceFrom, int? requiredPresenceTo,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
        => expectedPresenceByUser.TryGetValue(userId, out var presence)
            ? Tuple.Create<int?, int?>(presence.Item1, presence.Item2)
            : Tuple.Create(requiredPresenceFrom, requiredPresenceTo);

    /// <summary>
    /// The user's own expected seconds of a work day, else null.
    /// </summary>
    public static int? GetExpectedDurationForUser(int userId, Dictionary<int, int> expectedWorkHoursByUser)
        => expectedWorkHoursByUser.TryGetValue(userId, out var seconds) ? seconds : null;

    private static Dictionary<int, T> GetByUser<T>(IAppSettingsReader settings, Func<CustomWorkTimeSetting, bool> applies, Func<CustomWorkTimeSetting, T> getValue)
    {
        var byUser = new Dictionary<int, T>();
        foreach (var customWorkTime in settings.GetWorkTimeCustomWorkTime().Where(applies))
        {
            foreach (var userId in customWorkTime.UserIds)
            {
                byUser[userId] = getValue(customWorkTime);
            }
        }

        return byUser;
    }
}
