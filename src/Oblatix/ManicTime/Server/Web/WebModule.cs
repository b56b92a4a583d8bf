using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Host;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Registers the server's services that the modules of their own parts leave out.
/// </summary>
public class WebModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Host: the web host, the request's store, links, and what the root gives outside requests.
        builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<RequestStore>().InstancePerLifetimeScope();
        builder.RegisterType<UrlHelper>();
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>();
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddConsole())).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
    }
}
