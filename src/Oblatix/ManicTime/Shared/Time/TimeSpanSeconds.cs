/*
 * Wraps a whole-second duration that converts implicitly to a long and from a TimeSpan.
 */
namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A duration in whole seconds.
/// </summary>
public readonly record struct TimeSpanSeconds(long Seconds)
{
    public static implicit operator long(TimeSpanSeconds value) => value.Seconds;

    public static explicit operator TimeSpanSeconds(long seconds) => new(seconds);

    /// <summary>
    /// The cast truncates toward zero: 1.9 s gives 1, and -1.9 s gives -1.
    /// </summary>
    public static implicit operator TimeSpanSeconds(TimeSpan value) => new((long)value.TotalSeconds);

    public static TimeSpanSeconds operator -(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.Seconds - b.Seconds);
}
