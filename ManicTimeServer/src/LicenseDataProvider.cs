using System;

/// <summary>
/// Stand-in for the licence service, which cannot be reached from this build: it knows no licence,
/// so every licence name and key is refused (null). No key is made or accepted anywhere.
/// </summary>
internal class LicenseDataProvider
{
    /// <summary>The terms of the licence with this product name and edition key; null when the licence service does not know it.</summary>
    public LicenseTerms __n216a6bbd2653609466e44d1a(string product, string edition) => CheckStatus(product, edition);

    /// <summary>The terms of the licence with this name and key; null when the licence service does not know it.</summary>
    public LicenseTerms CheckStatus(string licenseName, string licenseKey) => null;
}
