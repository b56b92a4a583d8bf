namespace Oblatix.ManicTime.Shared.Data.Group;

/// <summary>
/// A team seen as a group: the ids of its members and the role of each.
/// </summary>
public record TeamGroup(int TeamGroupId, int[] Users, TeamGroupUser[] Roles);
