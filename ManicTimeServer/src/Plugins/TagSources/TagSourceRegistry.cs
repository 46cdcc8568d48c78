using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Plugins.TagSources;

public class TagSourceRegistry
{
    private readonly Dictionary<string, ITagSource> _getListItems = new();

    public void Register(string pluginId, ITagSource tagSource)
    {
        _getListItems.Add(pluginId, tagSource);
    }

    public void Unregister(string pluginId)
    {
        _getListItems.Remove(pluginId);
    }

    public IReadOnlyList<ITagSource> GetTagSources => _getListItems.Values.ToList();
}
