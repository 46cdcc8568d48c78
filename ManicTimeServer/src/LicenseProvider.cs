/*
 * Builds the current LicenseState by parsing the global licensing setting and, for licensed keys,
 * looking up terms by product and edition.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseProvider
{
    private readonly GlobalAppSettings globalAppSettings;
    private readonly LicenseDataProvider licenseDataProvider;

    public LicenseProvider(GlobalAppSettings globalAppSettings, LicenseDataProvider licenseDataProvider)
    {
        this.globalAppSettings = globalAppSettings;
        this.licenseDataProvider = licenseDataProvider;
    }

    public LicenseState ResolveLicense()
    {
        var settings = GlobalAppSettingsExtensions.GetClientSettings(globalAppSettings.GetSnapshotForGlobalScope()).DeserializeGlobal().Licensing;

        DeploymentFileHelper.qay(settings);

        var key = LicenseKey.Parse(settings?.License);

        // Null here means the text was missing, blank or had no hyphen, so the caller gets null
        // rather than Unlicensed.
        if (key == null)
            return null;

        if (key.Kind == LicenseKind.None)
            return LicenseState.Unlicensed;

        var terms = licenseDataProvider.__n216a6bbd2653609466e44d1a(key.Product, key.Edition);

        // No terms found for this product and edition also yields null.
        if (terms == null)
            return null;

        return new LicenseState(key, terms);
    }
}
