using Oblatix.ManicTime.Server.Certificates;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Data.Group;
using Oblatix.ManicTime.Shared.Data.ServerDatabase;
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
        public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {

            // get user from database
            var foundUser = await GetUserFromUsernameAsync(manicTimeUser.Username, cancellationToken);


            // An unknown username returns null without creating a reset, so callers can decide how
            // to respond.
            if (foundUser is not null)
            {
                // create new user password reset
                var passwordReset = new UserPasswordsReset(foundUser.UserId);
                await UserDatabase.AddUserPasswordResetAsync(conn, passwordReset, cancellationToken);
                // The generated secret is passed back on the input object for the caller to
                // deliver.
                manicTimeUser.PasswordResetSecret = passwordReset.Secret;
            }
            return foundUser;
        }

        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            // Only checks that a certificate private key exists, throwing before any database work
            // if not. The key itself is discarded.
            _ = ManicTimeCertificate.GetLatestCertificate()?.PrivateKey ??
                throw new CryptographicException("No private key found for credential encryption.");
            // An unknown or expired-and-purged secret yields null here, and null is returned to
            // the caller without changing anything.
            var foundUserPasswordReset = await UserDatabase.GetUserPasswordResetFromSecretAsync(conn, manicTimeUser.PasswordResetSecret, cancellationToken);
            var serverUser = foundUserPasswordReset is null ? null : await UserDatabase.GetUserFromIdAsync(conn, foundUserPasswordReset.UserId, cancellationToken);


            //update users password and lock secret
            //Lockout users sessions
            if (serverUser is not null)
            {
                await ChangeUserPasswordAsync(serverUser.UserId, manicTimeUser.Password, cancellationToken);
                // Rotating the lock secret after the password change invalidates the user's
                // existing sessions.
                await UpdateLockSecretAsync(serverUser.UserId, cancellationToken);
            }
            return serverUser;
        }

        /// <summary>
        /// Unlike ResetPasswordAsync, this needs no reset secret or certificate; it resets by
        /// username directly.
        /// </summary>
        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            // get user from database
            var serverUser = await GetUserFromUsernameAsync(manicTimeUser.Username, cancellationToken);

            //update users password and lock secret
            //Lockout users sessions
            if (serverUser is not null)
            {
                await ChangeUserPasswordAsync(serverUser.UserId, manicTimeUser.Password, cancellationToken);
                await UpdateLockSecretAsync(serverUser.UserId, cancellationToken);
                // Clears any pending reset secret on the input object so it is not reused by the
                // caller.
                manicTimeUser.PasswordResetSecret = null;
            }
            return serverUser;
        }

        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            var serverUser = await GetUserFromIdAsync(userId, cancellationToken);
            if (serverUser is null)
            {
                throw new KeyNotFoundException($"User {userId} not found.");
            }
            // A copy with the new e-mail is written; the fetched instance is left unchanged.
            var updatedUser = serverUser with { Email = email };
            await conn.UpdateAsync(updatedUser, cancellationToken);
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            await UserDatabase.DeleteExpiredPasswordResetsAsync(conn, cancellationToken);
        }

        public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
        {
            await UserDatabase.SetMailErrorAsync(conn, userId, mailError, cancellationToken);
        }

        //Updates user name and email from LDAP
        [SupportedOSPlatform("windows")]
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            // Does nothing unless Active Directory integration is enabled in settings.
            if (Settings.ManicTimeSettingsManager.Settings.ActiveDirectory)
            {
                try
                {
                    var ctx = new PrincipalContext(ContextType.Domain, serverUser.Domain);
                    // Collapses a doubled backslash in the stored username to a single one before
                    // the lookup.
                    var username = serverUser.Username.Replace(@"\\", @"\");
                    var user = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username);
                    if (user is not null)
                    {
                        // Falls back from display name to name to the username, so a user found in
                        // AD always gets a non-null display name.
                        var name = user.DisplayName ?? user.Name ?? username;
                        serverUser.DisplayName = name;
                        serverUser.Email = user.EmailAddress;
                        await conn.UpdateAsync(serverUser, cancellationToken);
                    }
                    else
                    {
                        Trace.TraceWarning("Unable to get user information from AD for user " + serverUser.Username);
                    }
                }
                catch (DirectoryServicesCOMException)
                {
                    Trace.TraceWarning("Warning: failed to get information from AD. Will cause slow login.");
                }
            }
        }

        /// <summary>
        /// Removes rows that reference the user (mobile registrations, tokens, password resets and
        /// group memberships), not the user row itself.
        /// </summary>
        private async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
        {
            //delete mobile registrations
            await conn.DeleteAllAsync<MobileRegistration>(x => x.UserId == userId, cancellationToken);
            //delete token
            await conn.DeleteAllAsync<UserToken>(x => x.UserId == userId, cancellationToken);
            //delete password reset
            await conn.DeleteAllAsync<UserPasswordsReset>(x => x.UserId == userId, cancellationToken);

            //remove users from groups
            var teamgroupsOfUserToRemove = await conn.From<TeamGroupUser>().Where(x => x.UserId == userId).ToArrayAsync(cancellationToken);
            foreach (var teamGroupUser in teamgroupsOfUserToRemove)
            {
                // Each group membership goes through RemoveTeamGroupUserAsync one at a time rather
                // than a bulk delete, so whatever that call does per membership is applied to
                // each.
                await conn.RemoveTeamGroupUserAsync(teamGroupUser, cancellationToken);
            }
        }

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

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            // Default to true unless the license limit check determines otherwise
            bool bRetValue = true;

            // If the limits to the Default user database are not set, we've determined that this is the 
            // Offline or Personal database mode, so don't do the license user check
            if (GetDatabaseUserLimit() != MaximumDefaultUsers)
            {
                var serverLicenseManager = new ServerLicenseManager();
                var maxUsers = serverLicenseManager.GetMaxUserLicenses();

                // If we were able to get and check the max number of user licenses, 
                // load the current users and do the check.
                if (maxUsers != -1)
                {
                    var users = await GetUsersAsync(cancellationToken);

                    // If the collection of Users was null, then the database was probably bad
                    // so we'll assume a somewhat strict posture and return "no" 
                    var userCount = users?.Length ?? int.MaxValue;
                    // Strictly less than, so with 10 licenses and 10 users this returns false. It
                    // answers whether one more user fits.
                    bRetValue = userCount < maxUsers;
                }
            }
            return bRetValue;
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
                    else if (groupIdsWithCurrentUserAsTeamGroupUserRole.Contains(group.TeamGroupId))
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
    }
}
