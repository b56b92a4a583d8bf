/*
 * Keeps a license key, quantity and name set at construction and exposes them read-only. The key
 * overrides the base License member, and Dispose does nothing.
 */
using System.ComponentModel;

internal class ProductLicense : License
{
    private string _licenseKey;
    private int _quantity;
    private string _licenseName;

    public ProductLicense(string licenseKey, int quantity, string licenseName)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _licenseName = licenseName;
    }

    public override string LicenseKey => _licenseKey;
    public string LicenseName => _licenseName;
    public int Quantity => _quantity;
    public override void Dispose()
    {
    }
}
