/*
 * Record of the tags and notes one tag source offers, compared by value.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Plugins.TagSources;

public record TagCombination(IReadOnlyList<string> Tags, string Notes);
