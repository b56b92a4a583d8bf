using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Data.Group;
using Oblatix.ManicTime.Shared.Data.Sqlite;
using Oblatix.ManicTime.Shared.Data.Users;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Provides management services for user accounts.
    /// </summary>
    public partial class UserService : IUserService
    {

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            // The table name is interpolated from a constant; the user id goes in as a parameter.
            var query = $@"DELETE FROM {WorkTimeUtil.CustomWorkTimeSettingsTableName} WHERE UserId = @userId";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = query;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@userId", userId);
            await ((SqliteCommand)cmd).ExecuteNonQueryAsync(cancellationToken);
        }
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            //deletes all userdata (non-team member) and grants the primary administrator ownership of team timelines
            using var command = conn.CreateCommand();
            // All statements run in one command with one shared @userId parameter, so each
            // statement sees the same id.
            command.CommandText = @"DELETE FROM dbo.UserDownloadItems WHERE UserId = @userId;
DELETE FROM dbo.UserOptions WHERE UserId = @userId;
DELETE FROM dbo.UserLocks WHERE UserId = @userId;
DELETE FROM dbo.UserDayNotes WHERE UserId = @userId;
DELETE FROM dbo.UserLocations WHERE UserId = @userId;
DELETE FROM dbo.UserMachines WHERE UserId = @userId;
UPDATE dbo.Timelines SET UserId = 1 WHERE TimelineId IN(
SELECT TimelineId FROM dbo.TeamGroupUserTimelines WHERE UserId = @userId);
DELETE FROM dbo.Timelines WHERE UserId = @userId;";
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@userId";
            parameter.Value = userId;
            command.Parameters.Add(parameter);

            await ((SqliteCommand)command).ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Creates a new user source with the specified credentials and optional security values.
        /// </summary>
        /// <param name="username">The username for the user.</param>
        /// <param name="displayName">The display name for the user.</param>
        /// <param name="password">The password for the user account.</param>
        /// <param name="token">An optional authentication token associated with the user.</param>
        /// <param name="cookieSecret">An optional secret used for cookie-based authentication.</param>
        /// <param name="lockSecret">An optional secret used to lock or unlock the user account.</param>
        /// <param name="passwordResetSecret">An optional secret used for password reset operations.</param>
        /// <returns>An IUserSource instance representing the newly created user.</returns>
        public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }

        public async Task<ServerUser?> DeactivateAsync(ServerUser? serverUser, CancellationToken cancellationToken)
        {
            // Fails before any SQL runs when the connection is not writable.
            await conn.AssertReadWriteAccessAsync();
            const string query = """
                  UPDATE Users SET IsActive = 0 WHERE UserId = @userId;
                  """;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = query;
            cmd.CommandType = System.Data.CommandType.Text;
            // A null user becomes id 0, which makes the update a no-op for any existing user, and
            // null is returned.
            cmd.Parameters.AddWithValue("@userId", serverUser?.UserId ?? 0);

            await ((SqliteCommand)cmd).ExecuteNonQueryAsync(cancellationToken);
            return serverUser;
        }

        /// <summary>
        /// Retrieves the operations that each specified user is permitted to perform, based on the current user's
        /// privileges.
        /// </summary>
        /// <remarks>The returned dictionary reflects the operations allowed for each user as determined
        /// by the permissions of the current user. If the current user is an administrator, all operations are returned
        /// for all users. Otherwise, permissions are determined by the privilege level and team membership of the
        /// current and target users.</remarks>
        /// <param name="users">The collection of users for whom allowed operations are evaluated. Must not be null.</param>
        /// <param name="currentUserId">The unique identifier of the current user whose permissions determine the allowed operations.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
        /// <returns>
        /// A dictionary keyed by user ID. Each value is a read-only set of <see cref="ServerUserOperation"/>
        /// representing the operations permitted for that user.
        /// </returns>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
        {
            // Check if the current user is an administrator or not
            // If the user is not an administrator load the data needed to do the per user determination
            var currentUserPrivilege = await GetUserPrivilegeLevelAsync(currentUserId, cancellationToken);
            // Group data is only needed for non-administrators; administrators skip the load and
            // use empty collections.
            var groups = currentUserPrivilege == UserPrivilegeLevel.Administrator
                ? []
                : await GetGroupsAsync(cancellationToken);
            var groupsWithCurrentUserAsTeamGroupUserRole = currentUserPrivilege == UserPrivilegeLevel.Administrator
                ? []
                : groups.Where(x => x.Roles?.Any(y => y.UserId == currentUserId) == true);
            var groupIdsWithCurrentUserAsTeamGroupUserRole = currentUserPrivilege == UserPrivilegeLevel.Administrator
                ? new HashSet<int>()
                : groupsWithCurrentUserAsTeamGroupUserRole.Select(x => x.TeamGroupId).ToHashSet();

            // Set the per group allowed operations
            HashSet<ServerUserOperation> currentUserGroupAllowedOperations =
            currentUserPrivilege == UserPrivilegeLevel.Administrator
            ? new HashSet<ServerUserOperation>(GetDefaultUserOperations())
            : [ServerUserOperation.SetPassword,
                ServerUserOperation.ChangeEmail,
                ServerUserOperation.Delete,
                ServerUserOperation.FullReport,
                ServerUserOperation.SingleClickReport,
                ServerUserOperation.User];

            var ret = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
            foreach (var user in users)
            {
                // Administrators have the power
                if (currentUserPrivilege == UserPrivilegeLevel.Administrator)
                {
                    // Check if this is the current user - disallow check
                    var isCurrentUser = user.UserId == currentUserId;

                    // An administrator gets the default operations plus disable and group change
                    // on every user, including themself; only the Allow/Disallow markers differ,
                    // so the UI can block self-delete and self-disable.
                    ret[user.UserId] = new HashSet<ServerUserOperation>(GetDefaultUserOperations())
                    {
                        ServerUserOperation.Disable,
                        ServerUserOperation.ChangeGroup,
                        isCurrentUser ? ServerUserOperation.DisallowDelete : ServerUserOperation.AllowDelete,
                        isCurrentUser ? ServerUserOperation.DisallowDisable : ServerUserOperation.AllowDisable
                    };

                    continue;
                }

                var ops = new HashSet<ServerUserOperation>();
                var definedGroupLevelRightsOnProfile = false;
                foreach (var group in groupsWithCurrentUserAsTeamGroupUserRole)
                {
                    // A team role below TeamManager on a group containing the target grants the
                    // full group operation set. Rights from several groups are unioned, so the
                    // broadest role across groups wins.
                    if (group.Users?.Contains(user.UserId) == true &&
                        group.Roles?.FirstOrDefault(x => x.UserId == currentUserId)?.Roles < TeamGroupUserRole.TeamManager)
                    {
                        ops.UnionWith(currentUserGroupAllowedOperations);
                        definedGroupLevelRightsOnProfile = true;
                    }
                    else if (group.Users?.Contains(user.UserId) == true)
                    {
                        ops.Add(ServerUserOperation.TransferGroupRights);

                        definedGroupLevelRightsOnProfile = true;
                    }
                }

                ret[user.UserId] = ops;

                // Any group-level match overrides the privilege-level rules below, so a manager's
                // group role can both widen and narrow what the manager-level switch would give.
                if (definedGroupLevelRightsOnProfile)
                {
                    continue;
                }

                switch (currentUserPrivilege)
                {
                    case UserPrivilegeLevel.Manager:
                        // User 1 is treated as grouped so a manager never gets edit rights over
                        // the primary administrator.
                        var userHasGroup = (user.GroupMemberships?.Any() ?? false) ||
                                           // Verify they're not the primary administrator
                                           user.UserId == 1;

                        ret[user.UserId] = userHasGroup
                            ?
                            // This user is on one or more groups, enforce that at most we can do some things
                            [
                                ServerUserOperation.User,
                                ServerUserOperation.SingleClickReport,
                                ServerUserOperation.FullReport
                            ]
                            :
                            // This user is not on any groups, enable everything but the delete operation
                            new HashSet<ServerUserOperation>(GetDefaultUserOperations().Except([ServerUserOperation.Delete]));

                        break;

                    // Plain users get the default set on their own profile only and an empty set
                    // for everyone else. Privilege levels not named here keep the empty set stored
                    // above.
                    case UserPrivilegeLevel.User:
                        ret[user.UserId] = user.UserId == currentUserId
                            ? new HashSet<ServerUserOperation>(GetDefaultUserOperations())
                            : new HashSet<ServerUserOperation>();
                        break;
                }
            }

            return ret;
        }

        private SqliteConnection _connection;

        /// <summary>
        /// The server database, opened on first use and kept open for the service's lifetime.
        /// </summary>
        private SqliteConnection conn => _connection ??= new ServerDatabase(_globalAppSettings).Open();

        /// <summary>
        /// User 1 is the primary administrator; other users have the strongest level that their
        /// server roles give.
        /// </summary>
        private async Task<UserPrivilegeLevel> GetUserPrivilegeLevelAsync(int userId, CancellationToken cancellationToken)
        {
            if (userId == 1)
            {
                return UserPrivilegeLevel.Administrator;
            }

            var operations = (await _serverRoleDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(a => a.UserIds.Contains(userId))
                .SelectMany(a => a.Operations)
                .ToArray();
            return operations.Contains(Security.Operation.EditSettings) ? UserPrivilegeLevel.Administrator
                : operations.Contains(Security.Operation.ManageUsers) ? UserPrivilegeLevel.Manager
                : UserPrivilegeLevel.User;
        }

        private async Task<TeamGroup[]> GetGroupsAsync(CancellationToken cancellationToken)
        {
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            return teams
                .Select(a => new TeamGroup(a.Id, a.Members.Select(m => m.UserId).ToArray(), a.Members.Select(m => new TeamGroupUser(m.UserId, m.Role)).ToArray()))
                .ToArray();
        }

        private static IEnumerable<ServerUserOperation> GetDefaultUserOperations() => UserAllowedOperationsBuilder.DefaultOperations;
    }
}
