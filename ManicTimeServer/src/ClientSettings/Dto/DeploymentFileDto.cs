namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The tracker settings file (ManicTimeTrackerSettings.json) the setup page hands out.</summary>
public class DeploymentFileDto
{
    public ClientSettingsPathsDto Paths { get; set; }

    public ClientSettingsServerDto Server { get; set; }

    /// <summary>
    /// SetupController.Post sets this to "forbid" on every file it builds, before saving and
    /// download.
    /// </summary>
    public string _override { get; set; }

    /// <summary>True while the passwords are as stored: encrypted.</summary>
    internal bool PasswordsEncrypted { get; set; }
}

public class ClientSettingsPathsDto
{
    public string DataDir { get; set; }
}

public class ClientSettingsServerDto
{
    public string Url { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    public string AccessToken { get; set; }
}

/// <summary>
/// Result of the setup page's user check. Locked means the name matched, but every matching user
/// has a lock secret.
/// </summary>
public enum ClientValidStatus
{
    Success,
    Invalid,
    Locked
}
