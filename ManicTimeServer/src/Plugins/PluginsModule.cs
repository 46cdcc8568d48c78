/*
 * Registers the plugin services with Autofac. Every type here except PluginLoadService is a single
 * instance. As a result, the registries, the file provider with its caches and the change provider
 * each keep one shared state for the whole application.
 */
using Autofac;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.Scheduler;
using Oblatix.ManicTime.Server.Plugins.TagSources;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace Oblatix.ManicTime.Server.Plugins;

public class PluginsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        _ = builder.RegisterType<PluginLoadService>();
        _ = builder.RegisterType<PluginStaticFileRootProvider>().SingleInstance();
        _ = builder.RegisterType<PluginFileProvider>().SingleInstance();
        // Exposed both as itself and as IActionDescriptorChangeProvider; because it is a single
        // instance, the object that plugin code notifies is the same one MVC listens to.
        _ = builder.RegisterType<PluginActionDescriptorChangeProvider>().AsSelf().As<IActionDescriptorChangeProvider>()
            .SingleInstance();
        _ = builder.RegisterType<ConnectionRegistry>().SingleInstance();
        _ = builder.RegisterType<TagSourceRegistry>().SingleInstance();
        _ = builder.RegisterType<TagSourceReader>().SingleInstance();
        _ = builder.RegisterType<PluginSchedulerRegistry>().SingleInstance();
        _ = builder.RegisterType<TimelineSourceRegistry>().SingleInstance();
        _ = builder.RegisterType<SecretCipher>().As<ISecretCipher>().SingleInstance();
    }
}
