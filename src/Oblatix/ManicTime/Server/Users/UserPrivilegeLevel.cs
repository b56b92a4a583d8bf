/*
 * Privilege levels of a user; Administrator is 0, User is 2.
 */
namespace Oblatix.ManicTime.Server.Users;

public enum UserPrivilegeLevel
{
    Administrator,
    Manager,
    User
}
