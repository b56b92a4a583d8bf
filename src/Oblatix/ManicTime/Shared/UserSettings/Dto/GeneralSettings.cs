/*
 * General section of the settings, holding only the allow-edit flag.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class GeneralSettings
{
    public bool AllowEdit { get; set; }
}
