using Autofac;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Registers the server's services that the modules of their own parts leave out.
/// </summary>
public class WebModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
    }
}
