namespace Oblatix.ManicTime.Shared.Data.Group;

public record TeamGroupUser(int UserId, TeamGroupUserRole Roles);
