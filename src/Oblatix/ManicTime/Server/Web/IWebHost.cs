/*
 * Host lifecycle: Initialize with a startup type and controller assemblies, then Start, then Stop.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost
{
    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, IEnumerable<string> configurationFiles)
        where TStartup : class;

    void Start();

    void Stop();
}
