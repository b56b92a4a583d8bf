/*
 * Finds a server user by user type and key, or creates one, while holding an async lock for that
 * type-and-key pair so that concurrent calls for the same user are serialized. A new user is
 * archived if the active user count has already reached the license limit. An existing user gets
 * its stored username updated to match the source. The batch method runs the single-user path for
 * each source in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");
        using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
        {
            // SingleOrDefault throws if more than one stored user matches the type and key.
            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

            if (serverUser == null)
            {
                // This is an exact type comparison, so a subclass of ManicTimeUser would still be
                // created; a missing ManicTimeUser is reported as not found.
                if (userSource.GetType() == typeof(ManicTimeUser))
                    throw new UserNotFoundException();

                using (var createUserTask = Profiler.Task("CreateUser"))
                {
                    var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                    serverUser           = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails.Name ?? "");
                    // The count is taken before the save, so the new user is not yet included:
                    // with a limit of 5 and 5 active users, 5 < 5 is false and the user is
                    // archived.
                    var isBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                    if (!isBelowLimit)
                        serverUser = serverUser.Archive();
                    serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
                    // False marks a user created by this call; the later return passes true for an
                    // existing user.
                    return new GetOrCreateUserResult(serverUser, false);
                }
            }

            // A null source username is compared as an empty string, so null versus "" does not
            // cause a save.
            if (serverUser.Username != (userSource.Username ?? ""))
            {
                serverUser = await _userDatabase.SaveAsync(serverUser.Update(userSource.Username ?? "", serverUser.DisplayName, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(serverUser, true);
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
        var serverUsers = new List<ServerUser>();
        foreach (var user in userSources)
        {
            var serverUser = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
            serverUsers.Add(serverUser.ServerUser);
        }

        return serverUsers.ToArray();
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        var license = _licenseReader.ReadLicense();
        var users   = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        // With no license the limit falls back to 1, so only the first active user stays
        // unarchived.
        return users.Length < (license?.Screenshots.Limit ?? 1);
    }
}
