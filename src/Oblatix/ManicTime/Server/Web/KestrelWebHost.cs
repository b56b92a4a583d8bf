/*
 * Builds a generic host that runs Kestrel with a given startup type. It resolves ASP.NET services
 * from a child of the Autofac lifetime scope it was given. Initialize must run before Start or
 * Stop, because both use the host that Initialize builds; Dispose works either way. Configuration
 * comes from the listed JSON files, and extra assemblies add their controllers to MVC.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Runs Kestrel on the configured address. The ASP.NET services live in a child lifetime scope of
/// the container, so everything the container holds resolves in requests too.
/// </summary>
public class KestrelWebHost : IWebHost, IDisposable
{
    private readonly ILifetimeScope _lifetimeScope;
    private readonly WebHostConfiguration _configuration;
    /// <summary>
    /// Null until Initialize runs.
    /// </summary>
    private IHost _host;

    public KestrelWebHost(ILifetimeScope lifetimeScope, WebHostConfiguration configuration)
    {
        _lifetimeScope = lifetimeScope;
        _configuration = configuration;
    }

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, IEnumerable<string> configurationFiles)
        where TStartup : class
    {
        _host = new HostBuilder()
            .UseContentRoot(Directory.GetCurrentDirectory())
            .ConfigureAppConfiguration(configurationBuilder =>
            {
                foreach (var file in configurationFiles)
                {
                    // Because the file is optional, a missing file is skipped instead of failing
                    // the build. Keys in later files override earlier ones.
                    configurationBuilder.AddJsonFile(file, optional: true);
                }
            })
            .ConfigureLogging(logging => logging.AddConsole())
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_lifetimeScope))
            .ConfigureWebHost(webHost => webHost
                .UseKestrel()
                .UseUrls(_configuration.Url)
                .UseStartup<TStartup>()
                .ConfigureServices(services =>
                {
                    // Application parts let MVC find controllers in assemblies other than the
                    // entry assembly.
                    var mvc = services.AddMvcCore();
                    foreach (var assembly in additionalControllerAssemblies)
                    {
                        mvc.AddApplicationPart(assembly);
                    }
                }))
            .Build();
    }

    public void Start() => _host.Start();

    /// <summary>
    /// Blocks the caller until the host has stopped.
    /// </summary>
    public void Stop() => _host.StopAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Null-conditional, so disposing before Initialize does nothing.
    /// </summary>
    public void Dispose() => _host?.Dispose();
}
