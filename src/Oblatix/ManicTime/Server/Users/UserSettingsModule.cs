/*
 * Registers WindowsUserFinder with Autofac as one IWindowsUserFinder instance shared across the
 * whole container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Users;

public class UserSettingsModule : Autofac.Module
{
  protected override void Load(ContainerBuilder builder)
  {
    builder.RegisterType<WindowsUserFinder>()
           .As<IWindowsUserFinder>()
           .SingleInstance();
  }
}
