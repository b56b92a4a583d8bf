using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The settings file: one JSON object a scope ("Global", "User:5", …). Snapshots read the current
/// scopes, the request's when a request set them, else the global ones.
/// </summary>
public class GlobalAppSettings
{
    private readonly string _filePath;
    private readonly ISettingsScopesAccessor _scopesAccessor;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private JObject _root;

    public GlobalAppSettings(string filePath, ISettingsScopesAccessor scopesAccessor)
    {
        _filePath = Path.GetFullPath(filePath);
        _scopesAccessor = scopesAccessor;
        _root = File.Exists(_filePath) ? JObject.Parse(File.ReadAllText(_filePath)) : new JObject();
    }

    public string FilePath => _filePath;

    private SettingsScope[] CurrentScopes => _scopesAccessor.Scopes ?? SettingsScope.GlobalScopes;

    public AppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes = null, bool useCurrentScopes = true)
        => new(_root, scopes ?? (useCurrentScopes ? CurrentScopes : SettingsScope.GlobalScopes));

    public AppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(SettingsScope.GlobalScopes);

    public Task<AppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default)
        => GetUpdaterAsync(CurrentScopes, null, cancellationToken);

    public Task<AppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
        => GetUpdaterAsync(SettingsScope.GlobalScopes, null, cancellationToken);

    public async Task<AppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, TimeSpan? lockTimeout, CancellationToken cancellationToken = default)
    {
        if (!await _updateLock.WaitAsync(lockTimeout ?? Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false))
        {
            throw new TimeoutException("The settings are being updated elsewhere.");
        }

        return new AppSettingsUpdater(this, (JObject)_root.DeepClone(), scopes);
    }

    internal async Task CommitAsync(JObject root, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(_filePath, root.ToString(Formatting.Indented), cancellationToken).ConfigureAwait(false);
        _root = (JObject)root.DeepClone();
    }

    internal void ReleaseUpdater() => _updateLock.Release();
}
