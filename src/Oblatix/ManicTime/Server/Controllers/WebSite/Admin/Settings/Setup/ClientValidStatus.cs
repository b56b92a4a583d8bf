namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// Success comes first, so default(ClientValidStatus) reads as Success.
/// </summary>
public enum ClientValidStatus
{
    Success,
    Invalid,
    Locked
}
