using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Finds Windows accounts; null when there is none.
/// </summary>
public interface IWindowsUserFinder
{
    IUserSource? Find(string username);

    IUserSource? FindBySecurityId(string securityId);
}
