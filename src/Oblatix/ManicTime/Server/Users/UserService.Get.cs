/*
 * Looks up users in the user database by type and key, records a password reset on a user, and
 * works out which operations each user in a set may perform. The reset and the lookup both query
 * _userDatabase with the same type-and-key filter and take at most one match; the reset then saves
 * the changed user back. The allowed-operations method reads the authentication type and the
 * license-limit check once and shares them across every user through one builder.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync"))
            {
                // The reset secret and the date must both be present; if either is missing the
                // method throws rather than returning null.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
                {
                    throw new ArgumentException("ForgetPassword arguments are missing.");
                }

                var userResults = await _userDatabase
                    .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                    .ConfigureAwait(false);
                // SingleOrDefault gives null when no user matches and throws if the type-and-key
                // query returns more than one.
                var user = userResults.SingleOrDefault();

                // A user with a nonempty LockSecret is treated like a missing one: null is
                // returned and nothing is saved.
                if (user == null || !string.IsNullOrEmpty(user.LockSecret))
                {
                    return null;
                }

                // The reset secret is passed through TripleDesCipher.Encrypt before ForgetPassword
                // puts it on the user, and that returned user is what gets saved and returned.
                var updatedUser = user.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(
            IEnumerable<ServerUser> users,
            int currentUserId,
            CancellationToken cancellationToken = default)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            // The license check runs once for the whole batch, so every user's operations reflect
            // the same license state.
            var isBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var usersOperationsBuilder = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(authenticationType, currentUserId, isBelowLimit));

            // ToDictionary throws if two users share a UserId.
            return users.ToDictionary(a => a.UserId, usersOperationsBuilder.Create);
        }

        public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken = default)
        {
            using (Profiler.Task("UserService.GetAsync"))
            {
                var userQuery = UserDatabaseQuery.All
                    .WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                var serverUsers = await _userDatabase
                    .GetAsync(userQuery, cancellationToken)
                    .ConfigureAwait(false);
                // Returns null when no user has that type and key.
                return serverUsers.SingleOrDefault();
            }
        }
    }
}
