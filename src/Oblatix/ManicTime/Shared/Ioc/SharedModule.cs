using Autofac;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Ioc;

/// <summary>
/// Registers the shared services: settings readers, storage and the stores on it.
/// </summary>
public class SharedModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Host: starts and stops the registered startup services.
        builder.RegisterType<StartupServiceController>().SingleInstance();
    }
}
