namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What a current user may do with a user. The Allow/Disallow pairs are markers for the UI.
/// </summary>
public enum ServerUserOperation
{
    User,
    SingleClickReport,
    FullReport,
    SetPassword,
    ChangeEmail,
    Delete,
    Disable,
    ChangeGroup,
    TransferGroupRights,
    AllowDelete,
    DisallowDelete,
    AllowDisable,
    DisallowDisable
}
