namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Reads a dotted key through the scopes in order, later scopes winning; a missing key is default.
/// </summary>
public interface IAppSettingsReader
{
    T Get<T>(string key);
}
