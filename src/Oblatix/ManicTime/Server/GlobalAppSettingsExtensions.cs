using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Typed readers over the settings; each gives its default when the key is missing.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    public static string DataDir(this IAppSettingsReader settings)
        => Path.GetFullPath(settings.Get<string>("paths.dataDir") ?? Path.Combine(AppContext.BaseDirectory, "Data"));

    public static string LogsDir(this IAppSettingsReader settings)
        => Path.GetFullPath(settings.Get<string>("paths.logsDir") ?? Path.Combine(settings.DataDir(), "Logs"));

    public static DateTime? MinActivityDate(this IAppSettingsReader settings)
        => settings.Get<DateTime?>("general.minActivityDate");

    public static string AuthenticationType(this IAppSettingsReader settings)
        => settings.Get<string>("authentication.type") ?? "ManicTime";

    /// <summary>
    /// The JSON file that the setup page deployed last.
    /// </summary>
    public static DeploymentFileDto? GetDeploymentContent(this IAppSettingsReader settings)
        => settings.Get<DeploymentFileDto>("setup.deploymentContent");

    public static void SetDeploymentContent(this AppSettingsUpdater updater, DeploymentFileDto deploymentContent)
        => updater.Set("setup.deploymentContent", deploymentContent);

    /// <summary>
    /// The JSON file that the obsolete setup page deployed last.
    /// </summary>
    public static JsonDeploymentFile? GetDeploymentFile(this IAppSettingsReader settings)
        => settings.Get<JsonDeploymentFile>("setup.deploymentFile");

    public static void SetDeploymentFile(this AppSettingsUpdater updater, JsonDeploymentFile deploymentFile)
        => updater.Set("setup.deploymentFile", deploymentFile);
}
