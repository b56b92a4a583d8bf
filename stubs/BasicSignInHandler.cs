// Stand-in for the outside sign-in service: it takes the user name from an HTTP Basic header
// (the password is not checked) and hands the server an OpenIdConnect user source for it, which
// UserService gets or creates. Without the header the request is not signed in.
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Server.Authentication;

public class BasicSignInHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Basic";

    public BasicSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
            || !SchemeName.Equals(header.Scheme, StringComparison.OrdinalIgnoreCase)
            || header.Parameter == null)
        {
            return AuthenticateResult.NoResult();
        }

        var username = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':')[0];
        var userService = Context.RequestServices.GetRequiredService<IUserService>();
        var result = await userService.GetOrCreateUserAsync(new OpenIdConnectUser(username), Context.RequestAborted).ConfigureAwait(false);

        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, result.ServerUser.UserId.ToString()),
            new Claim(ClaimTypes.Name, result.ServerUser.Username)
        }, SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}
