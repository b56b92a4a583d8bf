using Oblatix.ManicTime.Shared.AppSettings;

class SettingsReader
{
    readonly GlobalAppSettings _appSettings;

    public SettingsReader(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>
    /// The licence stored in the global settings under the name whose key is the scope; an empty or
    /// unknown name reads as missing.
    /// </summary>
    public ProductLicense? FindLicense(string name, string scope)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        var licenses = _appSettings.GetSnapshotForGlobalScope().Get<ProductLicense[]>(name);
        return licenses?.FirstOrDefault(a => a.LicenseKey == scope);
    }
}
