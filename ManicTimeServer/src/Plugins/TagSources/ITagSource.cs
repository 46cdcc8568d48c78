using System.Collections.Generic;
using System.Threading;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Plugins.TagSources;

/// <summary>A plug-in's source of tag combinations offered to the users.</summary>
public interface ITagSource
{
    /// <summary>
    /// Combinations are yielded one at a time, so a caller may stop early.
    /// </summary>
    IAsyncEnumerable<TagCombination> GetAsync(IGlobalAppSettingsSnapshot globalSettings, CancellationToken cancellationToken);
}
