using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Starts the registered startup services in order and stops them all together.
/// </summary>
public class StartupServiceController
{
    private readonly IStartupService[] _services;

    public StartupServiceController(IEnumerable<IStartupService> services)
    {
        _services = services.ToArray();
    }

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("StartupServiceController.StartAllServicesAsync");
        foreach (var service in _services)
        {
            await service.StartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The services are asked to stop within the timeout; a service that fails to stop is logged
    /// and does not keep the others from stopping.
    /// </summary>
    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("StartupServiceController.StopAllServicesAsync");
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        await Task.WhenAll(_services.Select(async service =>
        {
            try
            {
                await service.StopAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        })).ConfigureAwait(false);
    }
}
