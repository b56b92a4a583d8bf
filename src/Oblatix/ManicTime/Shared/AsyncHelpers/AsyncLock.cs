namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One holder at a time; disposing what LockAsync gives releases the lock.
/// </summary>
public class AsyncLock
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(() => _semaphore.Release());
    }

    internal sealed class Releaser : IDisposable
    {
        private Action? _release;

        public Releaser(Action release) => _release = release;

        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
