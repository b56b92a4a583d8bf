using System.Net.Http;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.AppSettings;

public class SettingsScopeMiddleware
{
    private readonly RequestDelegate _next;

    public SettingsScopeMiddleware(RequestDelegate next)
        => _next = next;

    public async Task Invoke(HttpContext context, RequestStore requestStore, ServerSettingsScopesAccessor scopeAccessor)
    {
        scopeAccessor.Scopes = requestStore.User == null
            // Only some unauthenticated requests that don't need settings in a specific context should 
            // end up here
            ? SettingsScope.GlobalScopes
            : new[] { SettingsScope.Global, new SettingsScope("User", requestStore.User.UserId.ToString()) };
        try
        {
            // Do work that can write to the Response.
            await _next(context);
        }
        finally
        {
            scopeAccessor.Scopes = null;
        }
    }
}
