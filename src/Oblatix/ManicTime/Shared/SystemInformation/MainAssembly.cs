using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public static class MainAssembly
{
    /// <summary>
    /// The server's own assembly, wherever the process was started from.
    /// </summary>
    public static Assembly Current => typeof(MainAssembly).Assembly;
}
