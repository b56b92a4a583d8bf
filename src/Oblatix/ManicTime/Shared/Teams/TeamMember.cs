/*
 * A team member: a user id and that user's role in the team.
 */
using Oblatix.ManicTime.Shared.Data.Group;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId, TeamGroupUserRole Role);
