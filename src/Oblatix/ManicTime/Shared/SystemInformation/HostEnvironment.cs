using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public static class HostEnvironment
{
    /// <summary>
    /// On Windows a process without an interactive user is run by the service manager.
    /// </summary>
    public static HostEnvironmentType Type =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !Environment.UserInteractive
            ? HostEnvironmentType.WindowsService
            : HostEnvironmentType.Console;
}
