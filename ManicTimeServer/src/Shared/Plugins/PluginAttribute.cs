using System;

namespace Oblatix.ManicTime.Shared.Plugins;

/// <summary>Marks the classes of a plug-in assembly that the server creates through its container when it loads the plug-in.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class PluginAttribute : Attribute
{
}
