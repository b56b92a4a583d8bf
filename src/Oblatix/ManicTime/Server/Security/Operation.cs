/*
 * Operations that server roles grant; ModifyNotAllowed is refused even to user 1.
 */
namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    CreateSetup,
    ManageUsers,
    ModifyNotAllowed
}
