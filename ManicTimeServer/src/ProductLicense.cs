/*
 * License subclass that only holds a key, a quantity and a license type, all given at
 * construction. LicenseKey returns the key and Quantity the count.
 */
using System.ComponentModel;

internal class ProductLicense : License
{
    private readonly string _originalKey;
    private readonly int _originalQuantity;
    private readonly string _originalLicenseType;

    public ProductLicense(string originalKey, int originalQuantity, string originalLicenseType)
    {
        _originalKey = originalKey;
        _originalQuantity = originalQuantity;
        _originalLicenseType = originalLicenseType;
    }

    public override string LicenseKey => _originalKey;
    /// <summary>
    /// Returns the stored license type string; there is no separate name field.
    /// </summary>
    public string LicenseName => _originalLicenseType;
    public int Quantity => _originalQuantity;

    /// <summary>
    /// Holds no resources, so there is nothing to release.
    /// </summary>
    public override void Dispose()
    {
    }
}
