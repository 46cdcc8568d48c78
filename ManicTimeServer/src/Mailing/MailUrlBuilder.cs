using System;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>Links in mails, on the server's address from the settings.</summary>
public class MailUrlBuilder
{
    private readonly GlobalAppSettings _globalAppSettings;

    public MailUrlBuilder(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public string GetServerUrl() => _globalAppSettings.GetSnapshot().GetActualServerUrl();

    /// <summary>The page where a user sets a password with the secret of the mail; the type is a <see cref="SetPasswordMailTemplates"/>.</summary>
    public string GetSetPasswordUrl(string secret, int setPasswordUrlType)
        => $"{GetServerUrl()}/set-password?type={setPasswordUrlType}&secret={Uri.EscapeDataString(secret)}";
}
