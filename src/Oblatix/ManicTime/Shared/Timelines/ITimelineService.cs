/*
 * Reads published timelines: all of them, or one by its key, with null when no timeline has that
 * key.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);
}
