using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A user's own work time; what it holds besides the user is kept as it is.</summary>
public class CustomWorkTime
{
    public int UserDbId { get; set; }

    /// <summary>
    /// JSON properties other than UserDbId land here and are written back unchanged, so a Get/Set
    /// round trip loses none of them.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}

public static partial class GlobalAppSettingsExtensions
{
    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<List<CustomWorkTime>>("workTime.customWorkTime") ?? new List<CustomWorkTime>();

    /// <summary>
    /// Replaces the whole stored list.
    /// </summary>
    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<CustomWorkTime> items)
        => updater.Set("workTime.customWorkTime", items);
}
