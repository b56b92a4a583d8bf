using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// The tenant of the current call flow: the one a tenant scope set, else the signed-in user of the
/// current request, else none.
/// </summary>
public class TenantAccessor
{
    private static readonly AsyncLocal<Tenant?> ScopeTenant = new();
    private readonly IHttpContextAccessor _httpContextAccessor;

    public TenantAccessor(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Tenant Tenant => ScopeTenant.Value
        ?? new Tenant(_httpContextAccessor.HttpContext?.RequestServices.GetService<RequestStore>()?.User?.UserId);

    internal static IDisposable SetScope(Tenant tenant)
    {
        var previous = ScopeTenant.Value;
        ScopeTenant.Value = tenant;
        return new AsyncLock.Releaser(() => ScopeTenant.Value = previous);
    }
}
