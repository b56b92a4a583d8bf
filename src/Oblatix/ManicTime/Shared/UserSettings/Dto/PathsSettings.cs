/*
 * Paths section of the settings; the data directory may be left unset.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class PathsSettings
{
    public string? DataDir { get; set; }
}
