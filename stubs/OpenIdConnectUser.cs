// Stand-in for the outside sign-in service (OpenID Connect): the user that it would hand over,
// known here only by the user name that the request gave.
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication;

public class OpenIdConnectUser : IUserSource
{
    public const string Type = "OpenIdConnect";

    public OpenIdConnectUser(string username)
    {
        Username = username;
    }

    public string UserType => Type;
    public string UserKey => Username.ToLowerInvariant();
    public string Username { get; }
    public string UserTypeName => Type;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => Task.FromResult(new UserDetails(Username, null));
}
