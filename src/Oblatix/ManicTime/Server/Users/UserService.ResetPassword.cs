/*
 * Renames users whose usernames clash case-insensitively, and resets a user's password either
 * after checking a reset secret or without any check. The reset paths look up a single user by
 * type and key, hash the new password, encrypt the new token and cookie secret with
 * TripleDesCipher, and save the updated user. They return what the save returns, or null when no
 * reset happens.
 */
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

using Microsoft.Extensions.Hosting;

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using static Oblatix.ManicTime.Shared.AppSettings.IDynamicSettings;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RenameDuplicateUsernames"))
        {
            var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(x => x.Username != null);
            // Grouping ignores case, so "Ann" and "ann" land in one set; only sets with more than
            // one user are kept.
            var multipleUsernames = users.GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.ToArray()).Where(x => x.Value.Length != 1);

            foreach (var userSet in multipleUsernames)
            {
                // The Windows user lookup runs only when the authentication type is "Windows". It
                // decides which duplicate keeps the plain name.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(userSet.Key) : null;
                // SingleOrDefault throws if more than one duplicate shares the Windows user's type
                // name. With no match, or no Windows user, the first user in the set is kept.
                var activeUser = windowsUser is not null ? userSet.Value.SingleOrDefault(x => x.UserTypeName == windowsUser.UserTypeName) ?? userSet.Value[0] : userSet.Value[0];
                var oldUserCount = 0;

                foreach (var user in userSet.Value.Where(x => x != activeUser))
                {
                    // Each user keeps their own casing: for "Ann", "ann" and "ANN" with "Ann"
                    // kept, the others become "ann_old" and then "ANN_old1".
                    var oldUsername = user.Username + "_old" + (oldUserCount is 0 ? "" : oldUserCount.ToString());

                    await _userDatabase.SaveAsync(user.Update(oldUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                    ApplicationLog.WriteInfo("User with id " + user.UserId + " renamed from " + user.Username + " to " + oldUsername + ".");

                    ++oldUserCount;
                }
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordAsync"))
        {
            // All four values are required; an empty reset secret would otherwise be compared
            // against the stored one.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password)
                || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if the type and key match more than one user.
            var user = users.SingleOrDefault();

            // The stored secret is decrypted and compared as UTF-8 bytes with FixedTimeEquals. If
            // there is no user, no stored secret or a mismatch, the method returns null.
            if (user?.PasswordResetSecret is not null
                && CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(TripleDesCipher.Decrypt(user.PasswordResetSecret) ?? string.Empty),
                    Encoding.UTF8.GetBytes(manicTimeUser.PasswordResetSecret)))
            {
                var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
                var updatedUser = user.ResetPassword(hashedPassword, token, cookieSecret);
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
            return null;
        }
    }

    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordHardAsync"))
        {
            // Unlike ResetPasswordAsync, no reset secret is needed or checked; any existing user
            // with this type and key is reset.
            if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();

            if (user is not null)
            {
                var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
                var updatedUser = user.ResetPasswordHard(hashedPassword, token, cookieSecret);
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
            // Reached only when no user matches the type and key.
            return null;
        }
    }
}
