/*
 * Loads each installed plug-in whose state is Success and which names an assembly. That assembly
 * goes into the default load context and is added as an MVC application part, and each of its
 * types marked with PluginAttribute is created through ActivatorUtilities from the server's
 * services. A plug-in that throws is marked LoadFailed and logged while the others still load. At
 * the end the change provider is notified once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.ManicTime.Server.Plugins;

/// <summary>Loads the installed plug-ins: their assemblies become MVC application parts and their [Plugin] classes are created.</summary>
public class PluginLoadService
{
    /// <summary>
    /// Static and guarded by a lock, so each plug-in folder gets its Resolving handler only once
    /// across all instances.
    /// </summary>
    private static readonly HashSet<string> ProbedFolders = new(StringComparer.OrdinalIgnoreCase);

    private readonly PluginManager _pluginManager;
    private readonly ApplicationPartManager _applicationPartManager;
    private readonly PluginActionDescriptorChangeProvider _changeProvider;
    private readonly IServiceProvider _serviceProvider;

    public PluginLoadService(PluginManager pluginManager, ApplicationPartManager applicationPartManager,
        PluginActionDescriptorChangeProvider changeProvider, IServiceProvider serviceProvider)
    {
        _pluginManager = pluginManager;
        _applicationPartManager = applicationPartManager;
        _changeProvider = changeProvider;
        _serviceProvider = serviceProvider;
    }

    public void LoadAll()
    {
        foreach (var plugin in _pluginManager.GetInstalledPlugins().Where(p => p.State == PluginState.Success && p.Spec.Assembly != null))
        {
            try
            {
                var assembly = LoadAssembly(plugin.RootDir, plugin.Spec.Assembly);
                _applicationPartManager.ApplicationParts.Add(new AssemblyPart(assembly));
                foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                {
                    // The created instance is not kept here.
                    ActivatorUtilities.CreateInstance(_serviceProvider, type);
                }

                ApplicationLog.WriteInfo($"Plug-in {plugin.Spec.Id} loaded.");
            }
            catch (Exception e)
            {
                plugin.State = PluginState.LoadFailed;
                ApplicationLog.WriteError($"Plug-in {plugin.Spec.Id} could not be loaded: {e}");
            }
        }

        _changeProvider.NotifyChanged();
    }

    private static Assembly LoadAssembly(string rootDir, string fileName)
    {
        lock (ProbedFolders)
        {
            if (ProbedFolders.Add(rootDir))
            {
                // When the default context cannot find a dependency, this handler looks for
                // name.dll in the plug-in's folder. It returns null when there is none, so other
                // handlers can try.
                AssemblyLoadContext.Default.Resolving += (context, name) =>
                {
                    var path = Path.Combine(rootDir, name.Name + ".dll");
                    return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
                };
            }
        }

        var assemblyName = Path.GetFileNameWithoutExtension(fileName);
        // An assembly with the same simple name that is already loaded is reused instead of being
        // loaded again from the folder.
        return AssemblyLoadContext.Default.Assemblies.FirstOrDefault(a => a.GetName().Name == assemblyName)
               ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(rootDir, fileName));
    }
}
