/*
 * Finds plug-ins by reading plugin.json in each subfolder of a plugins folder. It records each
 * folder's spec and whether that spec could be read. The scan runs once, on the first call to
 * GetInstalledPlugins, and later calls get the same list; a missing plugins folder gives an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

public enum PluginState
{
    Success,
    InvalidSpec,
    LoadFailed
}

/// <summary>The plug-in's plugin.json: its id and, when it has code, the file name of its assembly.</summary>
public record PluginSpec(string Id, string Assembly);

public class InstalledPlugin
{
    public InstalledPlugin(PluginSpec spec, string rootDir, PluginState state)
    {
        Spec = spec;
        RootDir = rootDir;
        State = state;
    }

    public PluginSpec Spec { get; }
    public string RootDir { get; }
    public PluginState State { get; set; }
}

/// <summary>Lists the plug-ins installed in the folders of Plugins/ beside the server's binaries.</summary>
public class PluginManager
{
    public const string SpecFileName = "plugin.json";

    private readonly Lazy<IReadOnlyList<InstalledPlugin>> _plugins;

    public PluginManager(string pluginsFolder)
    {
        _plugins = new Lazy<IReadOnlyList<InstalledPlugin>>(() => Directory.Exists(pluginsFolder)
            ? Directory.GetDirectories(pluginsFolder).Select(ReadPlugin).ToList()
            : new List<InstalledPlugin>());
    }

    public IReadOnlyList<InstalledPlugin> GetInstalledPlugins() => _plugins.Value;

    private static InstalledPlugin ReadPlugin(string rootDir)
    {
        try
        {
            var spec = JsonConvert.DeserializeObject<PluginSpec>(File.ReadAllText(Path.Combine(rootDir, SpecFileName)));
            // A spec that deserializes to null or has no id falls through to the invalid result
            // without a log entry.
            if (!string.IsNullOrEmpty(spec?.Id))
                return new InstalledPlugin(spec, rootDir, PluginState.Success);
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            // A missing file or folder and malformed JSON end up here; other exception types are
            // not caught.
            ApplicationLog.WriteError($"Plug-in spec in {rootDir} could not be read: {e.Message}");
        }

        // An unreadable folder is still listed, with its folder name as id and no assembly, so it
        // can be reported as InvalidSpec.
        return new InstalledPlugin(new PluginSpec(Path.GetFileName(rootDir), null), rootDir, PluginState.InvalidSpec);
    }
}
