using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The operations on one user for a current user who manages every user: the administrator's
/// rules of UserService.GetAllowedOperationsAsync, narrowed by the authentication type and the
/// licence limit.
/// </summary>
public class UserAllowedOperationsBuilder
{
    internal static readonly ServerUserOperation[] DefaultOperations =
    [
        ServerUserOperation.User,
        ServerUserOperation.SingleClickReport,
        ServerUserOperation.FullReport,
        ServerUserOperation.SetPassword,
        ServerUserOperation.ChangeEmail,
        ServerUserOperation.Delete
    ];

    private readonly string _authenticationType;
    private readonly int _currentUserId;
    private readonly bool _isUserCountBelowLicenseLimit;

    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
    {
        _authenticationType = authenticationType;
        _currentUserId = currentUserId;
        _isUserCountBelowLicenseLimit = isUserCountBelowLicenseLimit;
    }

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var isCurrentUser = user.UserId == _currentUserId;
        var operations = new HashSet<ServerUserOperation>(DefaultOperations)
        {
            ServerUserOperation.Disable,
            ServerUserOperation.ChangeGroup,
            isCurrentUser ? ServerUserOperation.DisallowDelete : ServerUserOperation.AllowDelete,
            isCurrentUser ? ServerUserOperation.DisallowDisable : ServerUserOperation.AllowDisable
        };

        // Passwords and e-mail addresses are kept here only for local users who sign in with them.
        if (_authenticationType != ManicTimeUser.Type || user.UserType != ManicTimeUser.Type)
        {
            operations.ExceptWith([ServerUserOperation.SetPassword, ServerUserOperation.ChangeEmail]);
        }

        // An archived user (past the licence limit) cannot be switched on while the active users
        // fill the licence.
        if (user.Archived && !_isUserCountBelowLicenseLimit)
        {
            operations.Remove(ServerUserOperation.Disable);
        }

        return operations;
    }
}
