using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A local user: its key is the user name in lower case, and its secrets come from the caller.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public const string Type = "ManicTime";

    public ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null,
        string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        Username = username;
        DisplayName = displayName ?? username;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public string UserType => Type;
    public string UserKey => Username?.ToLowerInvariant() ?? "";
    public string UserTypeName => Type;
    public string Username { get; }
    public string DisplayName { get; }
    public string? Password { get; }
    public string? Token { get; }
    public string? CookieSecret { get; }
    public string? LockSecret { get; }
    public string? PasswordResetSecret { get; set; }
    public DateTime? PasswordResetDate { get; set; }

    /// <summary>
    /// A user name that holds an '@' must be a valid e-mail address; other names pass.
    /// </summary>
    public bool ValidateEmail() => Username?.Contains('@') != true || MailAddress.TryCreate(Username, out _);

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => Task.FromResult(new UserDetails(DisplayName, ValidateEmail() ? Username : null));
}
