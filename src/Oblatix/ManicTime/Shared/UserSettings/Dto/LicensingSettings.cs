namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class LicensingSettings
{
    /// <summary>
    /// "trial", or the licence name and key on two lines.
    /// </summary>
    public string? License { get; set; }
}
