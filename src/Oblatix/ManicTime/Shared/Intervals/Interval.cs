namespace Oblatix.ManicTime.Shared.Intervals;

/// <summary>
/// From Start to End.
/// </summary>
public record Interval<T>(T Start, T End);

public static class Interval
{
    public static Interval<T> Create<T>(T start, T end) => new(start, end);
}
