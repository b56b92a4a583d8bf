/*
 * Tells whether multitenancy is on by reading a boolean from the global app settings.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// Reads the global setting "multitenancy.enabled" (false when missing).
/// </summary>
public class MultitenancySettings : IMultitenancySettings
{
    private readonly GlobalAppSettings _globalAppSettings;

    public MultitenancySettings(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Takes a new global snapshot on every read, so this class caches no value.
    /// </summary>
    public bool Enabled => _globalAppSettings.GetSnapshotForGlobalScope().Get<bool>("multitenancy.enabled");
}
