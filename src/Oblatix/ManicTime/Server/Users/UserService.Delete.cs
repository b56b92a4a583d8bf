/*
 * Handles removing users and their traces. Delete finds a user by id, skips missing or
 * already-deleted users, saves a deleted copy and then removes the user's references. Deactivate
 * finds a user by type and key and saves a deactivated copy. A helper removes the custom work time
 * entries that a user added from the global app settings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService {
    public async Task Delete(int userId, CancellationToken cancellationToken) {
        using var profiler = Profiler.Task("UserService.Delete", null);

        // Marks the user as deleted.

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false);
        
        var user = users.SingleOrDefault();
        
        // A second call on the same user returns here, so repeated deletes have no further effect.
        if (user == null || user.Deleted) {
            return;
        }

        // The deleted state is saved before references are removed.
        await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

        await RemoveAllUserReferences(userId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> Deactivate(ServerUser serverUser, CancellationToken cancellationToken) {

        // Deactivates the user and saves it to the database.

        var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault throws if more than one user shares this type and key.
        var user = users.SingleOrDefault();

        if (user == null) {
            // A caller gets null when no user matches, and the saved user otherwise.
            return null;
        }

        var deactivatedUser = user.Deactivate();

        return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken)
            .ConfigureAwait(false);
    }

    async Task CleanupUserSettingsAsync(int userId, CancellationToken cancellationToken) {
        // When a user is deleted, work time ranges they have authored must be deleted from global app settings.

        var snapshot = _globalAppSettings.GetSnapshot(null, false);

        // Multitenancy applies only when authentication is "OpenIdConnect" and the flag is true.
        // Any other setup uses the global-scope updater.
        var multitenancyEnabled =
            snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.Get<bool>("multitenancy.enabled");

        // If multitenancy is enabled, we must update global app settings directly; otherwise, just update the global scope.

        var updater = multitenancyEnabled
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        // The updater is disposed whether or not anything was committed.
        using (updater) {
            var customWorkTimeSettings = updater.GetWorkTimeCustomWorkTime();
            var deletedUserWorkTimes =
                customWorkTimeSettings.Where(x => x.UserAdded == userId).ToArray();

            // A commit happens only when at least one entry has UserAdded equal to userId. A user
            // with no such entries causes no write.
            if (deletedUserWorkTimes.Any()) {
                customWorkTimeSettings.RemoveRange(deletedUserWorkTimes);

                updater.SetWorkTimeCustomWorkTime(customWorkTimeSettings);

                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
