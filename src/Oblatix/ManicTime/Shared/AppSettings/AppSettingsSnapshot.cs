/*
 * Reads a dotted key inside each scope's object in the root, taking the scopes in order. The last
 * scope that holds a non-null value wins.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

public class AppSettingsSnapshot : IAppSettingsReader
{
    private readonly JObject _root;
    private readonly SettingsScope[] _scopes;

    public AppSettingsSnapshot(JObject root, SettingsScope[] scopes)
    {
        _root = root;
        _scopes = scopes;
    }

    public T Get<T>(string key)
    {
        JToken? found = null;
        // For scopes [A, B], with x.y set to 80 in A and 8080 in B, the result is 8080. If B holds
        // JSON null instead, the result is 80.
        foreach (var scope in _scopes)
        {
            var token = Find(_root[scope.ToString()] as JObject, key);
            if (token != null && token.Type != JTokenType.Null)
            {
                found = token;
            }
        }

        // When no scope has a value, the result is default(T), such as null or 0.
        return found == null ? default! : found.ToObject<T>()!;
    }

    internal static JToken? Find(JObject? scope, string key)
    {
        JToken? token = scope;
        foreach (var part in key.Split('.'))
        {
            // A missing part, or a non-object value on the way, gives null.
            token = (token as JObject)?[part];
        }

        return token;
    }
}
