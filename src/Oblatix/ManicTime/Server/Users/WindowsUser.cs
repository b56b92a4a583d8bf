using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// A Windows account: its key is the security id, its details come from the directory.
/// </summary>
public record WindowsUser(string UserKey, string Username, UserDetails Details) : IUserSource
{
    public const string Type = "Windows";

    public string UserType => Type;

    public string UserTypeName => Type;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(Details);
}
