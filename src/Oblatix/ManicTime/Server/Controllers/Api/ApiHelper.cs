using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.Api;

/// <summary>
/// Tells the clients' API ("/api/…") from the web pages' script calls ("/ui-api/…").
/// </summary>
public static class ApiHelper
{
    public static bool IsApiRequest(HttpRequest request) => request.Path.StartsWithSegments("/api");

    public static bool IsJavascriptRequest(HttpRequest request) => request.Path.StartsWithSegments("/ui-api");
}
