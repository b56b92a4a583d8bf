namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// The time of day by which users are expected at work.
/// </summary>
public record WorkTimeRequiredPresence(bool Enabled, TimeSpan? StartTimeOfDay);
