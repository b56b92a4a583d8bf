namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsDto
{
    /// <summary>
    /// Null unless assigned; readers must handle a missing licensing part.
    /// </summary>
    public ClientSettingsLicensingDto? Licensing { get; set; }
}
