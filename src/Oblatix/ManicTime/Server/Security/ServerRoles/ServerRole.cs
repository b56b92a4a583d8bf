namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Operations that the role gives to each of its users.
/// </summary>
public record ServerRole(int Id, string Name, int[] UserIds, Operation[] Operations);
