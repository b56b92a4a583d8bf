using Oblatix.ManicTime.Shared.DayStartShift;
using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// Days and virtual days. A virtual day starts at the day start shift: with a shift of 4 hours,
/// 2:00 on the 2nd still belongs to the 1st.
/// </summary>
public static class TimeExtensions
{
    public static TimeSpanSeconds Seconds(this int seconds) => new(seconds);

    /// <summary>
    /// Every date from from to to, both included.
    /// </summary>
    public static IEnumerable<DateOnly> Through(this DateOnly from, DateOnly to)
    {
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            yield return date;
        }
    }

    public static bool IsWeekend(this DateOnly date) => date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    public static DateOnly VirtualStartDate(this DateTimeSeconds time, TimeSpanHours dayStartShift)
        => DateOnly.FromDateTime(time.Value.AddHours(-dayStartShift.Hours));

    /// <summary>
    /// An end at the very start of a virtual day ends the day before.
    /// </summary>
    public static DateOnly VirtualEndDate(this DateTimeSeconds time, TimeSpanHours dayStartShift)
        => DateOnly.FromDateTime(time.Value.AddHours(-dayStartShift.Hours).AddSeconds(-1));

    /// <summary>
    /// Cuts the intervals at the virtual day starts and gives each virtual day its pieces as times
    /// of day; a piece that fills its whole day starts and ends at the same time.
    /// </summary>
    public static Dictionary<DateOnly, Interval<TimeOnlySeconds>[]> GetTimeIntervalsByVirtualDay(
        this IEnumerable<Interval<DateTimeSeconds>> intervals, TimeSpanHours dayStartShift)
    {
        static TimeOnlySeconds ToTimeOfDay(DateTime time) => new((long)time.TimeOfDay.TotalSeconds);

        IEnumerable<(DateOnly Date, Interval<TimeOnlySeconds> Interval)> Split(Interval<DateTimeSeconds> interval)
        {
            for (var start = interval.Start.Value; start < interval.End.Value;)
            {
                var date = new DateTimeSeconds(start).VirtualStartDate(dayStartShift);
                var dayEnd = date.RealDayEndTime(dayStartShift).Value;
                var end = interval.End.Value < dayEnd ? interval.End.Value : dayEnd;
                yield return (date, Interval.Create(ToTimeOfDay(start), ToTimeOfDay(end)));
                start = end;
            }
        }

        return intervals
            .SelectMany(Split)
            .GroupBy(a => a.Date, a => a.Interval)
            .ToDictionary(a => a.Key, a => a.ToArray());
    }
}
