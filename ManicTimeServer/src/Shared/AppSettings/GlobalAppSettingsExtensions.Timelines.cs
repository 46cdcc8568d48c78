namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The environment (device) the server counts as its own: its timelines come first when a rule could use several.</summary>
public class EnvironmentInfo
{
    /// <summary>
    /// Null when no environment is set.
    /// </summary>
    public string EnvironmentId { get; set; }
}

/// <summary>The environments in the order they are shown.</summary>
public class EnvironmentDisplaySettings
{
    public EnvironmentDisplayItem[] Environments { get; set; }
}

public class EnvironmentDisplayItem
{
    /// <summary>
    /// Matches an environment by id.
    /// </summary>
    public string EnvironmentId { get; set; }

    /// <summary>"Visible" or "Hidden".</summary>
    public string Visibility { get; set; }
}

public static partial class GlobalAppSettingsExtensions
{
    /// <summary>
    /// Never null: an empty EnvironmentInfo is returned when unset.
    /// </summary>
    public static EnvironmentInfo GetEnvironment(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<EnvironmentInfo>("general.environment") ?? new EnvironmentInfo();

    /// <summary>
    /// Null when unset; callers must handle that.
    /// </summary>
    public static EnvironmentDisplaySettings GetEnvironmentDisplay(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<EnvironmentDisplaySettings>("general.environmentDisplay");
}
