using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class SettingsServer
{
    public string Url { get; set; }
    public SettingsServerTimelineDto[]? Timelines { get; set; }
    public bool PublishScreenshots { get; set; }
    public int? SyncInterval { get; set; }
    public string? ApproveTagsType { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }

    /// <summary>
    /// The approve type that the setup page's load-tags option stands for.
    /// </summary>
    public static string ApprovedTagTypeMapper(string loadTagsFromServerOption) => loadTagsFromServerOption;
}
