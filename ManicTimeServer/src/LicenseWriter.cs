using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>Stores the chosen licence where <see cref="LicenseProvider"/> reads it: the Licensing.License field of the client settings.</summary>
internal class LicenseWriter
{
    private readonly GlobalAppSettings globalAppSettings;

    public LicenseWriter(GlobalAppSettings globalAppSettings)
    {
        this.globalAppSettings = globalAppSettings;
    }

    public async Task WriteLicenseStatusSourceAsync(LicenseKey licenseKey, CancellationToken cancellationToken)
    {
        // The value is set on the global-scope updater and only then committed. The updater is
        // disposed when the method returns.
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        // A key that FormatKey cannot express is written as an empty string.
        updater.SetClientSettingsLicense(licenseKey.FormatKey());
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
