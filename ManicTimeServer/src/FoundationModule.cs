/*
 * Registers the global settings, settings file updater and translation services as single
 * instances. WebHostConfiguration is built from a fresh settings file snapshot each time it is
 * resolved, because a lambda registration without SingleInstance is per dependency in Autofac.
 */
using Autofac;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public class FoundationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        _ = builder.RegisterType<GlobalAppSettings>().SingleInstance();
        _ = builder.RegisterType<SettingsFileUpdater>().SingleInstance();
        _ = builder.RegisterType<TranslationService>().SingleInstance();
        _ = builder.RegisterType<TranslationCache>().SingleInstance();
        _ = builder.Register(c => new WebHostConfiguration(c.Resolve<SettingsFileUpdater>().GetSnapshot()));
    }
}
