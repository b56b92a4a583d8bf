using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The folder of the web pages' static files that the host serves, when it exists.
/// </summary>
public static class FileServer
{
    public static string RootDir { get; private set; }

    public static void Initialize(GlobalAppSettings appSettings)
    {
        RootDir = Path.GetFullPath(appSettings.GetSnapshotForGlobalScope().Get<string>("paths.webRootDir")
                                   ?? Path.Combine(AppContext.BaseDirectory, "wwwroot"));
    }
}
