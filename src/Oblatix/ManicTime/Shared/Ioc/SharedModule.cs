using Autofac;

namespace Oblatix.ManicTime.Shared.Ioc;

/// <summary>
/// Registers the shared services: settings readers, storage and the stores on it.
/// </summary>
public class SharedModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
    }
}
