using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A timeline that a client published: one schema's activities of one user on one device.
/// </summary>
public class Timeline
{
    public string TimelineKey { get; init; } = "";
    public string PublishKey { get; init; } = "";
    public int OwnerId { get; init; }
    public string EnvironmentId { get; init; } = "";
    public ChangeLogSchema Schema { get; init; } = null!;
    public string? DeviceDisplayName { get; init; }

    /// <summary>
    /// A device without a display name is shown by its environment id.
    /// </summary>
    public string GetDeviceDisplayName() => DeviceDisplayName ?? EnvironmentId;
}
