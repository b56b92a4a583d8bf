namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// The hours that users are expected to work on a work day.
/// </summary>
public record WorkTimeExpectedWorkHours(bool Enabled, double Hours);
