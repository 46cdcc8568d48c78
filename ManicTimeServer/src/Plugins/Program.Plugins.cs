/*
 * Hooks plug-ins into startup. It registers a PluginManager over the Plugins folder as a singleton
 * and calls UsePluginStaticFiles, then LoadPlugins resolves PluginLoadService from the server's
 * container and loads them all.
 */
using System;
using System.IO;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.ManicTime.Server;

public partial class Program
{
    /// <summary>The folder of the installed plug-ins, one folder each, beside the server's binaries.</summary>
    public static string PluginsFolder => Path.Combine(AppContext.BaseDirectory, "Plugins");

    static partial void ConfigurePluginServices(WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton(new PluginManager(PluginsFolder));
    }

    static partial void UsePluginFiles(WebApplication app)
    {
        app.UsePluginStaticFiles();
    }

    static partial void LoadPlugins(WebApplication app)
    {
        ServerApp.Container.Resolve<PluginLoadService>().LoadAll();
    }
}
