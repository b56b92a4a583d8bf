/*
 * A team and its members; RemoveMember returns a new team without that user.
 */
namespace Oblatix.ManicTime.Shared.Teams;

public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}
