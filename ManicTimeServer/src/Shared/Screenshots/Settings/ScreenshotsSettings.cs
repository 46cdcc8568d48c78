namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>The server's screenshot settings.</summary>
public class ScreenshotsSettings
{
    /// <summary>
    /// Enabled is fixed when the object is made, and nothing shown changes it later.
    /// </summary>
    public ScreenshotsSettings(bool enabled)
    {
        Enabled = enabled;
    }

    /// <summary>Whether the server keeps and shows screenshots.</summary>
    public bool Enabled { get; }
}
