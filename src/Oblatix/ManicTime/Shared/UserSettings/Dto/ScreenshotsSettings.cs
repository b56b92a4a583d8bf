/*
 * Screenshots section of the settings; screenshots stay off unless they are enabled.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class ScreenshotsSettings
{
    public bool EnableScreenshots { get; set; }
}
