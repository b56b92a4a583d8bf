namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// One JSON object of the settings file, named by its type and, for user scopes, an id.
/// </summary>
public record SettingsScope(string Type, string? Id = null)
{
    public static readonly SettingsScope Global = new("Global");

    public static readonly SettingsScope[] GlobalScopes = { Global };

    public override string ToString() => Id == null ? Type : $"{Type}:{Id}";
}
