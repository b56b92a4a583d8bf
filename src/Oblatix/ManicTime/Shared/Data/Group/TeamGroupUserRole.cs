namespace Oblatix.ManicTime.Shared.Data.Group;

/// <summary>
/// A member's role in a team, strongest first.
/// </summary>
public enum TeamGroupUserRole
{
    TeamAdministrator,
    TeamManager,
    Member
}
