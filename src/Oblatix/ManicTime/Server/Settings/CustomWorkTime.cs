namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Work times of some users that differ from the general ones; UserAdded is the user who added it.
/// A value left null keeps the general one.
/// </summary>
public record CustomWorkTime(
    int UserAdded,
    int[] UserIds,
    TimeSpan? RequiredPresenceFrom,
    TimeSpan? RequiredPresenceTo,
    double? ExpectedWorkHours);
