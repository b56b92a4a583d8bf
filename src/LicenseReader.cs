/*
 * Reads the global client settings and turns the stored license string into a token paired with
 * its resolved license.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

using JetBrains.Annotations;

class LicenseReader
{
	readonly GlobalAppSettings _globalAppSettings;
	readonly ILicenseResolver _licenseResolver;

	public LicenseReader(GlobalAppSettings globalAppSettings, ILicenseResolver licenseResolver)
	{
		_globalAppSettings = globalAppSettings;
		_licenseResolver = licenseResolver;
	}

	[CanBeNull]
	public SettingsPair ReadLicense()
	{
		var clientSettings = _globalAppSettings
			.GetSnapshotForGlobalScope()
			.GetClientSettings()
			.DeserializeGlobal();
		var licensing = clientSettings.Licensing;

		// A missing Licensing section, a null License or a blank string all give a null key, so
		// the method returns null.
		var key = licensing?.License is not null ? LicenseToken.Parse(licensing.License) : null;
		if (key is null)
		{
			return null;
		}

		switch (key.Kind)
		{
			// An explicit None token skips the resolver and yields the default pair.
			case LicenseKind.None:
				return SettingsPair.Default;
		}

		// Gives null when the resolver doesn't know this key.
		var license = _licenseResolver.Resolve(key.Primary, key.Secondary);
		if (license is null)
		{
			return null;
		}

		return new SettingsPair(key, license);
	}
}
