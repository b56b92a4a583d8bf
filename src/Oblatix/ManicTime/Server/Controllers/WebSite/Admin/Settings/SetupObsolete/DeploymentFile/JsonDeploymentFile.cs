using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// The JSON settings file that the obsolete setup page deploys; the sections that are null are left
/// to the tracker.
/// </summary>
public class JsonDeploymentFile
{
    public PathsSettings? Paths { get; set; }
    public DatabaseSettings? Database { get; set; }
    public SettingsServer? Server { get; set; }
    public GeneralSettings General { get; set; } = new();
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; } = new();
    public ScreenshotsSettings Screenshots { get; set; } = new();
    public TrackingSettings Tracking { get; set; } = new();
    public LicensingSettings Licensing { get; set; } = new();
    public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; } = new();

    /// <summary>
    /// Gives a stored file the sections that every file has.
    /// </summary>
    public void EnsureValid(bool waitingForEndpoints = false)
    {
        General ??= new GeneralSettings();
        PrivacyAndNotifications ??= new PrivacyAndNotificationsSettings();
        Screenshots ??= new ScreenshotsSettings();
        Tracking ??= new TrackingSettings();
        Licensing ??= new LicensingSettings();
        AutomaticVersionCheck ??= new AutomaticVersionCheckSettings();
    }

    public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile file) => new()
    {
        Paths = file.Paths,
        Database = file.Database,
        Server = file.Server,
        General = file.General,
        PrivacyAndNotifications = file.PrivacyAndNotifications,
        Screenshots = file.Screenshots,
        Tracking = file.Tracking,
        Licensing = file.Licensing,
        Upgrade = new ManicTimeSettingsUpgrade { Check = file.AutomaticVersionCheck.Enabled }
    };
}
