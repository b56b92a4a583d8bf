namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

public class SetupPostViewModel
{
    /// <summary>
    /// "custom" when DataFolder is the tracker's data folder.
    /// </summary>
    public string DataFolderOption { get; set; }
    public string DataFolder { get; set; }
    public string ServerUrl { get; set; }
    public string ClientUsername { get; set; }
    public string ClientPassword { get; set; }

    /// <summary>
    /// Without it the password of the file deployed last is kept.
    /// </summary>
    public bool UpdateClientPassword { get; set; }
}
