namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One lock a key. With removeUnused, a key's lock is dropped once nobody holds or waits for it.
/// </summary>
public class AsyncLockWithKey
{
    private readonly bool _removeUnused;
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Holders)> _locks = new();

    public AsyncLockWithKey(bool removeUnused)
    {
        _removeUnused = removeUnused;
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(key, out var found) ? found : (Semaphore: new SemaphoreSlim(1, 1), Holders: 0);
            _locks[key] = (entry.Semaphore, entry.Holders + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Leave(key);
            throw;
        }

        return new AsyncLock.Releaser(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Holders == 1 && _removeUnused)
            {
                _locks.Remove(key);
            }
            else
            {
                _locks[key] = (entry.Semaphore, entry.Holders - 1);
            }
        }
    }
}
