/*
 * Locks a stored user and runs two cleanup passes over stored users. Each method reads users from
 * _userDatabase, then changes and saves them one at a time. Locking requires a ManicTimeUser that
 * carries a lock secret, which is saved encrypted.
 */
using Autofac;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
  public partial class UserService : IUserService
  {
    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
      using (Profiler.Task("UserService.LockUserAsync"))
      {
        // The cast throws InvalidCastException for any other IUserSource implementation.
        var manicTimeUser = (ManicTimeUser)user;

        if (String.IsNullOrEmpty(manicTimeUser.LockSecret))
          throw new ArgumentException("LockUser arguments are missing.");

        // SingleOrDefault throws if several users share this type and key. With no match, null is
        // returned below.
        var singleUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

        if (singleUser == null)
          return null;

        var lockedUser = singleUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));

        return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
      }
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
      using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
      {
        // IncludeMarkedAsDeleted widens the query so the Where below can select deleted users.
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);

        foreach (var user in users.Where(a => a.Deleted))
        {
          await RemoveAllUserReferences(user.UserId, cancellationToken).ConfigureAwait(false);
        }
      }
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
      using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
      {
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

        // A reset with no date counts as expired. One set 30 hours ago gives 1.25 days and is
        // cleared, while exactly 24 hours does not exceed 1. The age is measured against local
        // time.
        var usersWithPasswordReset = users.Where(a => a.PasswordResetSecret != null && (!a.PasswordResetDate.HasValue || DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1));

        foreach (var user in usersWithPasswordReset)
        {
          await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        }
      }
    }
  }
}
