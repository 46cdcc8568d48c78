/*
 * Registers the setup's services in the Autofac container. The loading-message Subject is one
 * instance per lifetime scope, registered as both observer and observable, so code that publishes
 * progress and code that listens within one scope share it. The startup controller and the
 * security factory are singletons; the other registrations give a new instance on each resolve.
 */
using System;
using System.Reactive.Subjects;
using Autofac;
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Setup;

public class SetupModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        _ = builder.RegisterType<SetupDatabaseServiceProvider>().As<ISetupDatabaseServiceProvider>();
        _ = builder.RegisterType<Subject<LoadingContextChanged>>()
            .As<IObserver<LoadingContextChanged>>()
            .As<IObservable<LoadingContextChanged>>()
            .InstancePerLifetimeScope();
        _ = builder.RegisterType<StartupServiceController>().SingleInstance();
        _ = builder.RegisterType<SecurityServiceFactory>().SingleInstance();
        _ = builder.RegisterType<SetupAdministrationService>();
        _ = builder.RegisterType<AddAdministratorConfigSummary>().As<IConfigSummary>();
    }
}
