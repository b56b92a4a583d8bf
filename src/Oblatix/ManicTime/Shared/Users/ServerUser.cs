/*
 * Holds a stored user as an immutable record. Each state change, such as archiving, deleting,
 * locking or a password reset, returns a copy made with `with` and leaves the original unchanged;
 * none of these methods stores anything. CreateNew builds a user that has not been saved yet.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user. Every change gives a new instance; UserId is 0 until the user is first saved.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Email { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    /// <summary>
    /// New users are active unless CreateNew gets an isActive of 0 or Deactivate is called.
    /// </summary>
    public bool IsActive { get; init; } = true;
    public bool Archived { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// Ids of the teams that the user is a member of; null when in none.
    /// </summary>
    public int[]? GroupMemberships { get; init; }

    /// <summary>
    /// Mirrors UserType, just as UserTypeName does in ManicTimeUser.
    /// </summary>
    public string UserTypeName => UserType;

    /// <summary>
    /// isActive is an int flag: any non-zero value makes the user active, and 0 makes it inactive.
    /// UserId stays 0, so the first SaveAsync inserts the user.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName,
        string? email = null, string? password = null, string? token = null, string? lockSecret = null,
        int isActive = 1, string? cookieSecret = null)
        => new()
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = displayName,
            Email = email,
            Password = password,
            Token = token,
            LockSecret = lockSecret,
            IsActive = isActive != 0,
            CookieSecret = cookieSecret,
        };

    /// <summary>
    /// Only the name fields and the key change; UserId and UserType are kept.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey)
        => this with { Username = username, DisplayName = displayName, UserKey = userKey };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Deactivate() => this with { IsActive = false };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Clears the lock secret and sets the new credentials in a single step.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret)
        => this with { LockSecret = null, Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Sets a reset secret and its date; ResetPassword and RemoveResetPassword clear both.
    /// </summary>
    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
        => this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    /// <summary>
    /// Clears the reset secret and its date first, then sets the new credentials; unlike
    /// ResetPasswordHard, it keeps any lock secret.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret)
        => RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Like ResetPassword, but also lifts a lock: no reset secret or lock secret is needed for it.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret)
        => ResetPassword(password, token, cookieSecret) with { LockSecret = null };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

    /// <summary>
    /// Example: user 7 of type ManicTime named admin prints as "7 ManicTime/admin".
    /// </summary>
    public override string ToString() => $"{UserId} {UserType}/{Username}";
}
