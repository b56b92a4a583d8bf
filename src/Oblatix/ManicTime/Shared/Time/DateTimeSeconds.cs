namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A local date and time cut to whole seconds.
/// </summary>
public readonly record struct DateTimeSeconds : IComparable<DateTimeSeconds>
{
    public DateTimeSeconds(DateTime value)
    {
        Value = value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));
    }

    public DateTime Value { get; }

    public int CompareTo(DateTimeSeconds other) => Value.CompareTo(other.Value);
}
