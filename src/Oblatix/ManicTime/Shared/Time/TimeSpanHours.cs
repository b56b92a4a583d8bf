namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A duration in whole hours, such as the day start shift.
/// </summary>
public readonly record struct TimeSpanHours(int Hours)
{
    public static implicit operator TimeSpanHours(int hours) => new(hours);
}
