/*
 * Registers SettingsReader, and ExpiryResolver exposed as ILicenseResolver, as single shared
 * instances per container.
 */
using Autofac;

class ServiceModule : Module {
    protected override void Load(ContainerBuilder builder) {
        builder.RegisterType<SettingsReader>().SingleInstance();
        builder.RegisterType<ExpiryResolver>().As<ILicenseResolver>().SingleInstance();
    }
}
