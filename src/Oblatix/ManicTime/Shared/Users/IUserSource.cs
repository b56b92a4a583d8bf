namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: its type and key name the stored user.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string? Username { get; }
    string UserTypeName { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
