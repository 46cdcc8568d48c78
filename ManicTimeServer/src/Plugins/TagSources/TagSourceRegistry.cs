/*
 * Keeps one tag source per plugin id in a plain dictionary.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Plugins.TagSources;

public class TagSourceRegistry
{
    private readonly Dictionary<string, ITagSource> _tagSources = new();

    public void Register(string pluginId, ITagSource tagSource)
    {
        // Adding an id that is already registered throws, while unregistering an unknown id does
        // nothing.
        _tagSources.Add(pluginId, tagSource);
    }

    public void Unregister(string pluginId)
    {
        _tagSources.Remove(pluginId);
    }

    public IReadOnlyList<ITagSource> GetTagSources => _tagSources.Values.ToList();
}
