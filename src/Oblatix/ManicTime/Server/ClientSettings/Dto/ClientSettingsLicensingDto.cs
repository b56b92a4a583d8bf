namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsLicensingDto
{
    /// <summary>
    /// Null unless assigned; nothing here checks the form of the text.
    /// </summary>
    public string? License { get; set; }
}
