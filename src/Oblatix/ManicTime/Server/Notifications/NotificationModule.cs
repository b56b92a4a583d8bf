/*
 * Registers one shared NotificationDatabase, exposed both directly and as IDocumentDatabase so
 * configuration and callers use the same instance and lock, plus a NotificationService for each
 * lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .RegisterType<NotificationDatabase>()
            .AsSelf()
            .As<IDocumentDatabase>()
            .SingleInstance();
        
        builder
            .RegisterType<NotificationService>()
            .InstancePerLifetimeScope();
    }
}
