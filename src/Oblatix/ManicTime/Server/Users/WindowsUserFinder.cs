using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Looks accounts up in the domain of this machine, or on the machine itself when it is in no
/// domain. The directory classes work on Windows only and throw PlatformNotSupportedException
/// elsewhere.
/// </summary>
public class WindowsUserFinder : IWindowsUserFinder
{
    public IUserSource? Find(string username) => Find(context => UserPrincipal.FindByIdentity(context, username));

    public IUserSource? FindBySecurityId(string securityId) => Find(context => UserPrincipal.FindByIdentity(context, IdentityType.Sid, securityId));

    private static IUserSource? Find(Func<PrincipalContext, UserPrincipal?> find)
    {
        var contextType = Environment.UserDomainName == Environment.MachineName ? ContextType.Machine : ContextType.Domain;
        using var context = new PrincipalContext(contextType);
        using var principal = find(context);
        return principal == null
            ? null
            : new WindowsUser(principal.Sid.Value, $@"{Environment.UserDomainName}\{principal.SamAccountName}", new UserDetails(principal.DisplayName, principal.EmailAddress));
    }
}
