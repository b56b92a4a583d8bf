namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsPathsDto
{
    /// <summary>
    /// Null unless assigned; no default data folder is supplied here.
    /// </summary>
    public string? DataDir { get; set; }
}
