using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A calendar day of the reports.
/// </summary>
public readonly record struct Date(DateOnly Value)
{
    public static Date Today => new(DateOnly.FromDateTime(DateTime.Today));

    public DayOfWeek DayOfWeek => Value.DayOfWeek;

    public DateOnly ToDateOnly() => Value;

    public DateTime StartDateTime() => Value.ToDateTime(TimeOnly.MinValue);

    public Date WeekStartDate(DayOfWeek firstDayOfWeek)
        => new(Value.AddDays(-(((int)DayOfWeek - (int)firstDayOfWeek + 7) % 7)));

    public Date MonthStartDate() => new(new DateOnly(Value.Year, Value.Month, 1));

    /// <summary>
    /// Every day from this one to to, both included.
    /// </summary>
    public IEnumerable<Date> Through(Date to) => Value.Through(to.Value).Select(a => new Date(a));

    public static bool operator <(Date a, Date b) => a.Value < b.Value;

    public static bool operator >(Date a, Date b) => a.Value > b.Value;

    public static bool operator <=(Date a, Date b) => a.Value <= b.Value;

    public static bool operator >=(Date a, Date b) => a.Value >= b.Value;
}
