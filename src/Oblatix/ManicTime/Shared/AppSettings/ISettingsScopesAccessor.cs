namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The scopes that settings are read through for the current call flow; null outside a request.
/// </summary>
public interface ISettingsScopesAccessor
{
    SettingsScope[]? Scopes { get; set; }
}
