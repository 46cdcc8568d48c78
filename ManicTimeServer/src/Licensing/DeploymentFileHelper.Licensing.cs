using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static partial class DeploymentFileHelper
{
    /// <summary>
    /// Brings a licence written by the obsolete setup ("name\nkey" or "trial") to the form LicenseKey.Parse reads
    /// ("name-key" or "NONE").
    /// </summary>
    public static void qay(LicensingSettings settings)
    {
        // A missing settings object or licence is left as it is.
        if (settings?.License == null)
            return;

        // "trial" with surrounding whitespace also matches. Multi-line parts are trimmed and
        // joined with the separator FormatKey puts between product and edition.
        if (settings.License.Trim() == "trial")
            settings.License = blo.qgu(11690);
        else if (settings.License.Contains('\n'))
            settings.License = string.Join(blo.qgu(11692), settings.License.Split('\n', System.StringSplitOptions.TrimEntries));
    }
}
