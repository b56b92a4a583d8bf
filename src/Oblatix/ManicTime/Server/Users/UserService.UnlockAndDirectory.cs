/*
 * Unlocks a ManicTime user by comparing the given lock secret with the stored one, which is
 * TripleDES-encrypted, and then saving a new password hash and encrypted token and cookie secrets.
 * Also records mail errors for ManicTime users that still hold a lock secret. Also refreshes
 * usernames and display names from the Windows account lookup, only when the authentication type
 * is Windows. Each path loads users from _userDatabase, writes with SaveAsync, and runs inside a
 * Profiler task.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
  public async Task<ServerUser> UnlockUserAsync(
    IUserSource user,
    CancellationToken cancellationToken)
  {
    using var _ = Profiler.Task("UserService.UnlockUserAsync");

    // The cast throws if the source is not a ManicTimeUser, and all four secrets must be non-empty
    // before any database lookup.
    var manicTimeUser = (ManicTimeUser)user;

    if (String.IsNullOrEmpty(manicTimeUser.LockSecret) ||
        String.IsNullOrEmpty(manicTimeUser.Password) ||
        String.IsNullOrEmpty(manicTimeUser.Token) ||
        String.IsNullOrEmpty(manicTimeUser.CookieSecret))
      throw new ArgumentException("UnlockUser arguments are missing.");

    var loadedUser = (await _userDatabase.GetAsync(
      UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None)
      .ConfigureAwait(false)).SingleOrDefault();

    // A missing user, or one with no stored lock secret, returns null just like a wrong secret
    // does.
    if (loadedUser is null || loadedUser.LockSecret == null)
      return null!;

    // A null decryption becomes empty bytes, which can never equal the given secret because it was
    // checked to be non-empty.
    var storedLockSecret = Encoding.UTF8.GetBytes(TripleDesCipher.Decrypt(loadedUser.LockSecret) ?? string.Empty);
    var givenLockSecret = Encoding.UTF8.GetBytes(manicTimeUser.LockSecret);

    // FixedTimeEquals takes the same time wherever the bytes differ.
    if (!CryptographicOperations.FixedTimeEquals(storedLockSecret, givenLockSecret))
      return null!; // secret not correct

    // Unlock receives the hash, then the token, then the cookie secret, in that order.
    var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password!);
    var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret!);
    var tokenSecret = TripleDesCipher.Encrypt(manicTimeUser.Token!);

    var updatedUser = loadedUser.Unlock(passwordHash, tokenSecret, cookieSecret);

    return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
  }

  public async Task SetMailErrorAsync(
    int userId,
    string mailError,
    CancellationToken cancellationToken)
  {
    using var _ = Profiler.Task("UserService.SetMailErrorAsync");

    var user = await _userDatabase
      .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
      .ConfigureAwait(false);

    var userToUpdate = user.SingleOrDefault();

    if (userToUpdate == null)
      throw new ArgumentException($"User with id {userId} could not be found.");

    // Only ManicTime users that still have a lock secret can receive a mail error.
    if (userToUpdate.UserType != "ManicTime")
      throw new InvalidOperationException("Invalid user type");

    if (string.IsNullOrEmpty(userToUpdate.LockSecret))
      throw new InvalidOperationException("Invalid user active status.");
    
    userToUpdate = userToUpdate.SetMailError(mailError);

    await _userDatabase.SaveAsync(userToUpdate, cancellationToken).ConfigureAwait(false);
  }

  public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
  {
    using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

    // UserKey is used as the Windows security id; any other authentication type leaves the user
    // unchanged.
    var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
      ? _windowsUserFinder.FindBySecurityId(user.UserKey)
      : null;

    if (windowsUser is null)
      return;

    var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
    
    var newDisplayName = details?.Name;

    // If the lookup gives no name, the current display name is kept, so a changed username alone
    // still causes a save.
    var shouldUpdateDisplayName = (newDisplayName is not null && user.DisplayName != newDisplayName);
    var shouldUpdateUsername = user.Username != windowsUser.Username;

    if (!shouldUpdateDisplayName && !shouldUpdateUsername)
    {
      return;
    }

    await _userDatabase.SaveAsync(
      user.Update(windowsUser.Username, newDisplayName ?? user.DisplayName, user.UserKey), cancellationToken)
      .ConfigureAwait(false);
  }

  public async Task UpdateNamesFromActiveDirectoryAsync(
    IEnumerable<ServerUser> users,
    CancellationToken cancellationToken)
  {
    using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

    foreach (var user in users)
    {
      // Users are updated one at a time, and each update finishes before the next starts.
      await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
    }
  }
}
