namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A time of day in whole seconds, 0 to 86399. As with TimeOnly, the end of a day is 00:00 again.
/// </summary>
public readonly record struct TimeOnlySeconds : IComparable<TimeOnlySeconds>
{
    public TimeOnlySeconds(long seconds)
    {
        Seconds = (int)((seconds % 86400 + 86400) % 86400);
    }

    public int Seconds { get; }

    public TimeSpan ToTimeSpan() => TimeSpan.FromSeconds(Seconds);

    public int CompareTo(TimeOnlySeconds other) => Seconds.CompareTo(other.Seconds);

    /// <summary>
    /// As with TimeOnly, the time from start to end wraps past midnight: 01:00 - 23:00 is 2 h, and
    /// equal times give zero.
    /// </summary>
    public static TimeSpanSeconds operator -(TimeOnlySeconds end, TimeOnlySeconds start)
        => new(new TimeOnlySeconds(end.Seconds - start.Seconds).Seconds);
}
