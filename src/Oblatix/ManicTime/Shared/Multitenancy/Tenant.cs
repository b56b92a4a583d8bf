namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// Whose data a call works on; a null UserId puts no user filter on it.
/// </summary>
public record Tenant(int? UserId);
