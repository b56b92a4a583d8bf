namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>
/// The legacy XML settings file of the tracking clients; it holds the sections of the JSON file.
/// </summary>
public class ManicTimeSettings
{
    public PathsSettings? Paths { get; set; }
    public DatabaseSettings? Database { get; set; }
    public SettingsServer? Server { get; set; }
    public GeneralSettings General { get; set; }
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }
    public ScreenshotsSettings Screenshots { get; set; }
    public TrackingSettings Tracking { get; set; }
    public LicensingSettings Licensing { get; set; }
    public ManicTimeSettingsUpgrade Upgrade { get; set; }
}
