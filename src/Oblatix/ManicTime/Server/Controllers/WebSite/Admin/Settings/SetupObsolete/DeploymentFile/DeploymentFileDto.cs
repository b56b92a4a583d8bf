using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// The JSON settings file that the tracking clients are deployed with.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsPathsDto? Paths { get; set; }
    public ClientSettingsServerDto? Server { get; set; }

    /// <summary>
    /// "forbid": the tracker's user may not override these settings.
    /// </summary>
    public string? _override { get; set; }
}
