/*
 * Registers the host, per-request and storage services in Autofac. RequestStore and Authorizer are
 * per lifetime scope, so each request's scope gets its own pair, and the Authorizer reads that
 * request's user. Most other services are single instances shared by every request. The document
 * stores register both as themselves and as IDocumentDatabase, so resolving all IDocumentDatabase
 * services yields each of those stores.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.CurrentUserReports;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Invoicing;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Registers the server's services that the modules of their own parts leave out.
/// </summary>
public class WebModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Host: the web host, the request's store and authorizer, links, and what the root gives
        // outside requests.
        builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<RequestStore>().InstancePerLifetimeScope();
        builder.RegisterType<Authorizer>().As<IAuthorizer>().InstancePerLifetimeScope();
        // No lifetime is given, so each resolve makes a new UrlHelper, which reads the current
        // request through the accessor.
        builder.RegisterType<UrlHelper>();
        // Each resolve wraps the lifetime scope it is resolved from, so a provider obtained inside
        // a request resolves in that request's scope.
        builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>();
        // A console logger factory built here, separate from the logging the web host configures
        // for itself.
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddConsole())).As<ILoggerFactory>();
        // Each Logger<T> is created from the ILoggerFactory above, with one instance per closed
        // type T.
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();

        // Storage
        builder.RegisterType<LeaveDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<WorkFreeDaysService>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        // Both services map to one single instance, so whatever is pushed through the observer
        // reaches the subscribers of the observable.
        builder.RegisterType<NotificationsSavedSubject>().As<IObserver<NotificationsSaved>, IObservable<NotificationsSaved>>().SingleInstance();
        builder.RegisterType<ErrorHelper>().SingleInstance();

        // Users
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();

        // Work-time reports
        builder.RegisterType<ActivityTimeTimelineReader>().SingleInstance();
        builder.RegisterType<WorkSettingsParametersReader>().SingleInstance();
        builder.RegisterType<AnalyticsService>().SingleInstance();
        builder.RegisterType<RangeServiceProvider>().SingleInstance();
        builder.RegisterType<ClientStateContainer>().SingleInstance();
    }
}
