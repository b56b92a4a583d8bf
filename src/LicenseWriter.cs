/*
 * Checks a license token against the resolver, then writes its formatted string into the global
 * client settings through a scoped updater.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

class LicenseWriter
{
	readonly GlobalAppSettings _globalAppSettings;
	readonly ILicenseResolver _licenseResolver;

	public LicenseWriter(GlobalAppSettings globalAppSettings, ILicenseResolver licenseResolver) {
		_globalAppSettings = globalAppSettings;
		_licenseResolver = licenseResolver;
	}

	public async Task SaveLicenseAsync(LicenseToken key, CancellationToken cancellationToken = default)
	{
		// Evaluation keys must resolve before saving; a None token is written without any lookup.
		if (key.Kind == LicenseKind.EvaluationProfessional)
		{
			var license = _licenseResolver.Resolve(key.Primary, key.Secondary);

			if (license is null)
			{
				throw new InvalidOperationException("Couldn't update client license key because the license is not known.");
			}
		}

		// The stored value is Format's output, for example "P;S" for an evaluation key with parts
		// P and S.
		var newLicensing = new ClientSettingsLicensingDto
		{
			License = key.Format()
		};

		// The updater is disposed when the method exits, after the commit.
		using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken)
			.ConfigureAwait(false);

		var clientSettings = updater.GetClientSettings();
		// The with expression copies the other client-settings fields, and only the Licensing
		// entry of the global settings is updated.
		updater.SetClientSettings(clientSettings with
		{
			Global = new DynamicSettings(clientSettings.Global)
				.Update(nameof(ClientSettingsDto.Licensing), newLicensing)
				.Serialize(),
		});

		// A throw before this line, such as an unknown license, skips the commit.
		await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
	}
}
