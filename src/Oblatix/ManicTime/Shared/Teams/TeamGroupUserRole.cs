namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A member's role in a team, strongest first.
/// </summary>
public enum TeamGroupUserRole
{
    TeamAdministrator,
    TeamManager,
    Member
}
