/*
 * Registers controllers with Newtonsoft JSON, a basic sign-in scheme, authorization and
 * Application Insights. It then orders the middleware so that each step sees what the earlier
 * steps set.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The request pipeline: sign-in, the signed-in user in the RequestStore, the user's settings
/// scope, throttling, then the controllers. An UnauthorizedAccessException answers 403.
/// </summary>
public class Startup
{
    private readonly IConfiguration _configuration;

    public Startup(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers().AddNewtonsoftJson();
        services.AddAuthentication(BasicSignInHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BasicSignInHandler>(BasicSignInHandler.SchemeName, null);
        services.AddAuthorization();
        services.AddHttpContextAccessor();
        services.AddApplicationInsightsTelemetry();
        // Binds the sampling settings from the ApplicationInsights:Sampling section.
        services.Configure<AppInsightsSamplingSettings>(_configuration.GetSection("ApplicationInsights:Sampling"));
    }

    public void Configure(IApplicationBuilder app, WebHostConfiguration webHostConfiguration)
    {
        app.ConfigureAppInsights();
        // Comes first so that later steps see request paths with the virtual directory moved into
        // PathBase.
        app.UsePathBase(webHostConfiguration.PathBase);
        // Wraps everything registered after it, so an UnauthorizedAccessException from later
        // middleware or a controller becomes a 403.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
        });
        // Checked once at startup; a folder created later is not served.
        if (Directory.Exists(FileServer.RootDir))
        {
            // Comes before authentication, so a static file that matches is served without
            // sign-in.
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.RootDir) });
        }

        app.UseRouting();
        app.UseAuthentication();
        app.Use(async (context, next) =>
        {
            // Runs after UseAuthentication, so context.User is already set. A missing or
            // non-numeric name-identifier claim leaves RequestStore.User null, and the Authorizer
            // then refuses every operation.
            if (int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
            {
                var users = await context.RequestServices.GetRequiredService<IUserDatabase>()
                    .GetUsersAsync(context.RequestAborted, userId).ConfigureAwait(false);
                // SingleOrDefault gives null when no user matches and throws when more than one
                // does.
                context.RequestServices.GetRequiredService<RequestStore>().User = users.SingleOrDefault();
            }

            await next(context).ConfigureAwait(false);
        });
        // Placed after the user lookup, so the settings scope and throttling run with
        // RequestStore.User already set.
        app.UseMiddleware<SettingsScopeMiddleware>();
        app.UseMiddleware<RequestThrottlingMiddleware>();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
