namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

public class SettingsServerTimelineDto
{
    /// <summary>
    /// "server" for a timeline kept on the server, null for one kept by the tracker.
    /// </summary>
    public string? Home { get; set; }
    public string SchemaName { get; set; }
}
