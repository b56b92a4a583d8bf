/*
 * Database section of the settings; the password may be left unset.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class DatabaseSettings
{
    public string? Password { get; set; }
}
