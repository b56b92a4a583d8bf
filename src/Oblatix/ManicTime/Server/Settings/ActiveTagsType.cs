namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Which tags count as active time when tags are a source.
/// </summary>
public enum ActiveTagsType
{
    AllTags,
    OnlyFollowing,
    AllExceptFollowing
}
