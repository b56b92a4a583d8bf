using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

[SupportedOSPlatform("windows")]
public static class WindowsServiceHelper
{
    public static string ServiceName => MainAssembly.Current.GetName().Name;

    /// <summary>
    /// Logs the service's name and settings file when the service manager runs the server.
    /// </summary>
    public static void Initialize(GlobalAppSettings appSettings)
    {
        if (HostEnvironment.Type == HostEnvironmentType.WindowsService)
        {
            ApplicationLog.WriteInfo("Windows service {0}, settings {1}", ServiceName, appSettings.FilePath);
        }
    }
}
