using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// The settings handed to the tracking clients; Global holds them as JSON text.
/// </summary>
public record ServerClientSettings(string? Global)
{
    public ClientSettingsDto DeserializeGlobal()
        => string.IsNullOrWhiteSpace(Global) ? new ClientSettingsDto() : JsonConvert.DeserializeObject<ClientSettingsDto>(Global)!;
}
