/*
 * Deletes all data tied to one user in a fixed order: timelines, server role memberships,
 * tenant-scoped leave and notification data, team memberships, settings and screenshots, then the
 * user record, and finally the user's global app settings. Each step is awaited before the next,
 * so an exception stops the remaining deletions. The whole sequence runs inside one profiling
 * scope.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <inheritdoc />
        public async Task RemoveAllUserReferences(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllUserReferences"))
            {
                await DeleteUserTimelinesAsync(userId, cancellationToken).ConfigureAwait(false);

                await _serverRoleDatabase
                    .RemoveUserFromAllServerRolesAsync(userId, cancellationToken);

                // Leave and notification deletions run inside a scope created from the user id;
                // with multitenancy enabled, the tenant-wide leave type deletion also relies on
                // this scope.
                using (_tenantScopeFactory.Create(userId))
                {
                    await _leaveService.DeleteAllForUserAsync(userId, cancellationToken);
                    await _notificationService.DeleteAllForUser(userId, cancellationToken);
                    if (_multitenancySettings.Enabled)
                    {
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                    }
                }

                var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (var team in allTeams)
                {
                    // Only teams that list the user are saved, using the team that RemoveMember
                    // returns.
                    if (team.Members.Any(m => m.UserId == userId))
                    {
                        await _teamDatabase.SaveAsync(team.RemoveMember(userId), cancellationToken)
                            .ConfigureAwait(false);
                    }
                }

                await CleanupUserSettingsAsync(userId, cancellationToken).ConfigureAwait(false);

                // The screenshot service takes the user id as a string.
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(userId.ToString(),
                    cancellationToken).ConfigureAwait(false);

                await _userDatabase.DeleteAsync(userId, cancellationToken).ConfigureAwait(false);

                // The updater covers the "User" scope for this id; every root key is deleted, then
                // one commit writes all removals.
                using (var updater = await _globalAppSettings
                    .GetUpdaterAsync(new[] { new SettingsScope("User", userId.ToString()) }, null, cancellationToken)
                    .ConfigureAwait(false))
                {
                    {
                        var rootKeys = updater.GetAllRootKeys();
                        foreach (var key in rootKeys)
                        {
                            updater.Delete(key);
                        }

                        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
