namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Tags are the tag name prefixes that OnlyFollowing and AllExceptFollowing name.
/// </summary>
public record ServerActiveTimeSettings(ActiveTimeSource Source, ActiveTagsType Type, string[] Tags);
