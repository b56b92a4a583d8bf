/*
 * Registers one shared ServerSettingsScopesAccessor, so resolving it directly or as
 * ISettingsScopesAccessor gives the same instance.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings;

public class SettingsScopeModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ServerSettingsScopesAccessor>()
            .AsSelf()
            .As<ISettingsScopesAccessor>()
            .SingleInstance();
    }
}
