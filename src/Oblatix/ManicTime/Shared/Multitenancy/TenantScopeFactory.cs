namespace Oblatix.ManicTime.Shared.Multitenancy;

public class TenantScopeFactory
{
    /// <summary>
    /// Until disposed, the tenant of this call flow is the given user.
    /// </summary>
    public IDisposable Create(int userId) => TenantAccessor.SetScope(new Tenant(userId));
}
