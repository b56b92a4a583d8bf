/*
 * Registers the license reader and writer with Autofac, each as a single shared instance.
 */
using Autofac;

public class LicensingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<LicenseReader>().SingleInstance();
		builder.RegisterType<LicenseWriter>().SingleInstance();
	}
}
