/*
 * Declares the server's user operations. They cover creating and finding users from an
 * IUserSource, such as a WindowsUser, and locking, deactivating and deleting users. They also
 * cover password resets, names from Active Directory, the licence count and the operations a
 * current user may perform on other users. Results come back as ServerUser records.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    bool CanEditUsers { get; }

    /// <summary>
    /// Answers for one user and one operation, as seen by currentUserId.
    /// </summary>
    Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);

    Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken);

    Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);

    Task Delete(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a non-null user, unlike DeactivateAsync; both may return null.
    /// </summary>
    Task<ServerUser?> Deactivate(ServerUser serverUser, CancellationToken cancellationToken);

    /// <summary>
    /// Passwords belong to local ManicTime users, so this method and the two reset methods take a
    /// ManicTimeUser rather than any source.
    /// </summary>
    Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

    /// <summary>
    /// Has the same signature as GetAllowedOperationsAsync. Each set is read-only, like those
    /// UserAllowedOperationsBuilder returns.
    /// </summary>
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);

    Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken = default);

    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);

    /// <summary>
    /// A false answer, given to UserAllowedOperationsBuilder as isUserCountBelowLicenseLimit, drops
    /// Disable for archived users.
    /// </summary>
    Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken);

    /// <summary>
    /// May return null, while UnlockUserAsync always declares a user.
    /// </summary>
    Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

    /// <summary>
    /// This method and the next do housekeeping across all users and take no user id.
    /// </summary>
    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);

    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Removes the user's timelines, server roles, leaves, notifications, team memberships, custom
    /// work times and screenshots, then the user record and the user's settings scope.
    /// </summary>
    Task RemoveAllUserReferences(int userId, CancellationToken cancellationToken);

    Task RenameDuplicateUsernames(CancellationToken cancellationToken);

    Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);

    Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken);

    Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken);

    Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous, unlike most members: it builds an IUserSource of the kind the get and create
    /// methods take. Every argument after the username is optional.
    /// </summary>
    IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

    /// <summary>
    /// Accepts a null user, unlike Deactivate.
    /// </summary>
    Task<ServerUser?> DeactivateAsync(ServerUser? serverUser, CancellationToken cancellationToken);

    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}
