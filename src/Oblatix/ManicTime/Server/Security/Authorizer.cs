using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// User 1 is the primary administrator and may do every operation but ModifyNotAllowed; other
/// users may do what their server roles give. A request without a signed-in user may do nothing.
/// </summary>
public class Authorizer : IAuthorizer
{
    private const int PrimaryAdministratorUserId = 1;

    private readonly RequestStore _requestStore;
    private readonly ServerRoleDatabase _serverRoleDatabase;

    public Authorizer(RequestStore requestStore, ServerRoleDatabase serverRoleDatabase)
    {
        _requestStore = requestStore;
        _serverRoleDatabase = serverRoleDatabase;
    }

    public async Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("Authorizer.IsAuthorizedAsync");
        var user = _requestStore.User;
        if (user == null)
        {
            return false;
        }

        if (user.UserId == PrimaryAdministratorUserId)
        {
            return operation != Operation.ModifyNotAllowed;
        }

        var roles = await _serverRoleDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return roles.Any(role => role.UserIds.Contains(user.UserId) && role.Operations.Contains(operation));
    }

    public async Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken = default)
    {
        if (!await IsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false))
        {
            throw new UnauthorizedAccessException();
        }
    }
}
