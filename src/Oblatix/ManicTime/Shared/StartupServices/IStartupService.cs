namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// A service that runs from the start of the server to its stop.
/// </summary>
public interface IStartupService
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
