/*
 * Checks whether an operation is allowed on a user, creates a locally authenticated user, and
 * changes such a user's email, using the partial class's _userDatabase, _globalAppSettings,
 * _tokenGenerator and _logger. The permission check and user creation both ask
 * IsUserCountBelowLicenseLimitAsync whether the licensed user count has room. Secrets and
 * generated tokens are encrypted with TripleDesCipher before they are saved.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
        {
            var authenticationType =  _globalAppSettings.GetSnapshot().AuthenticationType();
            var isBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            // The allowed set depends on the authentication type, who is acting, and license
            // headroom, so the same operation can be allowed on one call and refused after the
            // user count reaches the limit.
            var usersOperationsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isBelowLimit));
            return usersOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }
        public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var profilingDisposable = Profiler.Task($"{nameof(UserService)}.{nameof(CreateUserAsync)}");
            // The cast throws InvalidCastException for any other IUserSource implementation.
            var manicUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicUser.LockSecret) || string.IsNullOrEmpty(manicUser.Username) || manicUser.ValidateEmail() == false)
            {
                throw new ArgumentException("CreateUser arguments are invalid or missing.");
            }
            var lockSecret = TripleDesCipher.Encrypt(manicUser.LockSecret);
           
            var serverUser = ServerUser.CreateNew("ManicTime", manicUser.UserKey, manicUser.Username, manicUser.DisplayName, null, null, null, lockSecret, 1, null);
            var isBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            
            // When the license limit is reached, creation does not fail: the user is still saved,
            // but archived.
            if (!isBelowLimit)
            {
                serverUser = serverUser.Archive();
            }
            return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using var profilingDisposable = Profiler.Task($"{nameof(UserService)}.{nameof(ChangeUserEmailAsync)}");
            // SingleOrDefault throws if the query returns more than one row for the id.
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] {userId}), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (user == null)
            {
                throw new NotFoundException($"User with id {userId} could not be found.");
            }
            // A user of another type is reported as not found rather than as a type mismatch.
            if (user.UserType != "ManicTime")
            {
                throw new UserNotFoundException();
            }
            // The email becomes both the username and the email address. The password is kept, but
            // two freshly generated tokens are encrypted and stored. CancellationToken.None means
            // the caller cannot cancel the save once the lookup has succeeded.
            await _userDatabase.SaveAsync(user.Update(email, user.DisplayName, email).ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate())), CancellationToken.None);
            _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
        }
    }
}
