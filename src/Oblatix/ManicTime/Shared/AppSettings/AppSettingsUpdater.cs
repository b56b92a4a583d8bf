/*
 * Edits a JObject tree of all scopes that GlobalAppSettings hands over. Reads merge the scopes the
 * same way a snapshot does. Writes and deletes touch only the last scope's object, which is
 * created on first use.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Changes a copy of the settings; writes go to the last of its scopes and reach the file only on
/// CommitAsync. Disposing releases the settings lock.
/// </summary>
public class AppSettingsUpdater : IAppSettingsReader, IDisposable
{
    private readonly GlobalAppSettings _owner;
    private readonly JObject _root;
    private readonly SettingsScope[] _scopes;
    /// <summary>
    /// Lets Dispose release the lock once, even if Dispose is called twice.
    /// </summary>
    private bool _disposed;

    internal AppSettingsUpdater(GlobalAppSettings owner, JObject root, SettingsScope[] scopes)
    {
        _owner = owner;
        _root = root;
        _scopes = scopes;
    }

    private JObject Target
    {
        get
        {
            // The last scope is the write target; earlier scopes remain readable but are never
            // changed here.
            var name = _scopes[^1].ToString();
            if (_root[name] is not JObject target)
            {
                _root[name] = target = new JObject();
            }

            return target;
        }
    }

    /// <summary>
    /// Builds a new snapshot on each read, so the read sees values set earlier and not yet
    /// committed.
    /// </summary>
    public T Get<T>(string key) => new AppSettingsSnapshot(_root, _scopes).Get<T>(key);

    public void Set(string key, object? value)
    {
        var parts = key.Split('.');
        var parent = Target;
        // Every part except the last must be an object; a non-object value on the path is replaced
        // by an empty object. For example, Set("a.b.c", 5) produces {a:{b:{c:5}}}.
        foreach (var part in parts[..^1])
        {
            if (parent[part] is not JObject child)
            {
                parent[part] = child = new JObject();
            }

            parent = child;
        }

        // A null value is stored as JSON null, which reads skip, so the value from an earlier
        // scope shows through.
        parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
    }

    /// <summary>
    /// Removes the property only from the last scope; a missing key changes nothing.
    /// </summary>
    public void Delete(string key)
    {
        (AppSettingsSnapshot.Find(Target, key)?.Parent as JProperty)?.Remove();
    }

    /// <summary>
    /// Lists the top-level keys of the last scope only.
    /// </summary>
    public string[] GetAllRootKeys() => Target.Properties().Select(a => a.Name).ToArray();

    /// <summary>
    /// Hands the whole root, with every scope, to the owner to persist.
    /// </summary>
    public Task CommitAsync(CancellationToken cancellationToken = default) => _owner.CommitAsync(_root, cancellationToken);

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _owner.ReleaseUpdater();
        }
    }
}
