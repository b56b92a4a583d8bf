/*
 * Privacy section of the settings; the tray icon shows unless it is turned off.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class PrivacyAndNotificationsSettings
{
    public bool ShowTrayIcon { get; set; } = true;
    public bool ComingFromAwayNotification { get; set; }
}
