using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Makes server paths absolute with the scheme, host and path base of the current request.
/// </summary>
public class UrlHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public UrlHelper(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public string GetAbsoluteUrl(string path)
    {
        var request = _httpContextAccessor.HttpContext!.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}{path}";
    }
}
