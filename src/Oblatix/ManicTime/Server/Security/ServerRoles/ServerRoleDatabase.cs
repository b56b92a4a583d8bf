/*
 * Stores server roles as "ServerRole" documents keyed by Id, and can remove one user from every
 * role that lists them.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRoleDatabase : DocumentStore<ServerRole>
{
    /// <summary>
    /// The last lambda gives the store a copy of the role carrying the id, because records are
    /// immutable.
    /// </summary>
    public ServerRoleDatabase(DocumentDatabaseWithCachingFactory factory)
        : base(factory, "ServerRole", a => a.Id, (a, id) => a with { Id = id })
    {
    }

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken = default)
    {
        foreach (var role in await GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // Only roles that list the user are saved again. A role with [1, 5, 5] keeps only [1].
            // Each role is saved on its own, so a failure partway through leaves the earlier roles
            // already changed.
            if (role.UserIds.Contains(userId))
            {
                await SaveAsync(role with { UserIds = role.UserIds.Where(a => a != userId).ToArray() }, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
