namespace Oblatix.ManicTime.Shared.TeamWork;

/// <summary>
/// One user on one device.
/// </summary>
public record UserEnvironment(int UserId, string EnvironmentId);
