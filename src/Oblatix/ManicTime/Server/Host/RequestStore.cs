using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Host;

/// <summary>
/// What one request knows of its caller: the signed-in user, or null.
/// </summary>
public class RequestStore
{
    public ServerUser? User { get; set; }
}
