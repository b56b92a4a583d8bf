/*
 * Autofac module that registers the shared services, all as single instances. After the container
 * is built, it calls Configure on every IDocumentDatabase registration so that document stores are
 * ready before use.
 */
using Autofac;
using Oblatix.ManicTime.Shared.StartupServices;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Data.ActivityReport;
using Oblatix.ManicTime.Shared.Data.Sqlite;
using Oblatix.ManicTime.Shared.Data.Users;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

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

        // Storage
        builder.RegisterType<ServerDatabase>().Keyed<ServerDatabase>("SQLite").SingleInstance();
        // ServerDatabase without a key resolves to the keyed registration named by
        // StorageConfigurationService.DefaultProviderName; this module registers only the "SQLite"
        // key.
        builder.Register(c => c.ResolveKeyed<ServerDatabase>(StorageConfigurationService.DefaultProviderName)).SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<DocumentDatabaseWithCachingFactory>().SingleInstance();
        // Also exposed as IDocumentDatabase so the build callback finds and configures it; as a
        // single instance, the configured object is the one every later resolve returns.
        builder.RegisterType<TeamDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        builder.RegisterType<TenantAccessor>().SingleInstance();
        builder.RegisterType<TenantScopeFactory>().SingleInstance();

        // Users
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();

        // Work-time reports
        builder.RegisterType<ActivityReportDatabase>().As<IActivityReportDatabase>().SingleInstance();
        builder.RegisterType<ActiveDaysReport>().SingleInstance();
        builder.RegisterType<LastActiveTimeReport>().SingleInstance();

        // Runs once during Build, so the single-instance stores configured here are already
        // configured when the built container is handed out.
        builder.RegisterBuildCallback(scope =>
        {
            foreach (var documentDatabase in scope.Resolve<IEnumerable<IDocumentDatabase>>())
            {
                documentDatabase.Configure();
            }
        });
    }
}
