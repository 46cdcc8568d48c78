/*
 * Streams tag combinations from each registered tag source in turn and skips null entries. One
 * settings snapshot is taken before the first source is read, so every source sees the same
 * settings.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Plugins.TagSources;

public class TagSourceReader
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TagSourceRegistry _tagSourceRegistry;

    public TagSourceReader(GlobalAppSettings globalAppSettings, TagSourceRegistry tagSourceRegistry)
    {
        _globalAppSettings = globalAppSettings;
        _tagSourceRegistry = tagSourceRegistry;
    }

    /// <summary>
    /// Through EnumeratorCancellation, a token passed with WithCancellation also reaches this
    /// method.
    /// </summary>
    public async IAsyncEnumerable<TagCombination> GetTagCombinationsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        IGlobalAppSettingsSnapshot globalSettings = _globalAppSettings.GetSnapshot();
        // GetTagSources returns a new list, so sources registered or removed during reading do not
        // disturb this loop.
        foreach (ITagSource tagSource in _tagSourceRegistry.GetTagSources)
        {
            await foreach (TagCombination tagCombination in tagSource.GetAsync(globalSettings, cancellationToken)
                               .ConfigureAwait(false))
            {
                if (tagCombination != null)
                {
                    yield return tagCombination;
                }
            }
        }
    }
}
