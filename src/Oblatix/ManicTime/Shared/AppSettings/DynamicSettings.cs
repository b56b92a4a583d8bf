using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A JSON object kept as text in the settings; Update replaces one entry and keeps the others.
/// </summary>
public class DynamicSettings : IDynamicSettings
{
    private readonly JObject _values;

    public DynamicSettings(string? json)
    {
        _values = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);
    }

    public IDynamicSettings Update(string key, object? value)
    {
        _values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _values.ToString(Formatting.None);
}
