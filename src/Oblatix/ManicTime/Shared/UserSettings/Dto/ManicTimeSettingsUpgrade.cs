/*
 * Upgrade section of the settings, holding only the check flag.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class ManicTimeSettingsUpgrade
{
    public bool Check { get; set; }
}
