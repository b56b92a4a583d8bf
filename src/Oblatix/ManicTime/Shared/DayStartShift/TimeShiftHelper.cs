using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.DayStartShift;

/// <summary>
/// Times of a day that starts dayStartShift hours after midnight: a time before the shift belongs
/// to the end of the day before, so it is written as 24 h later (2:00 with a shift of 4 is 26:00).
/// </summary>
public static class TimeShiftHelper
{
    public static TimeSpan AsShiftedStartTime(TimeSpan timeOfDay, int dayStartShift)
        => timeOfDay < TimeSpan.FromHours(dayStartShift) ? timeOfDay + TimeSpan.FromDays(1) : timeOfDay;

    public static int? StartTimeSpanToSecondsWithDayStartShift(this TimeSpan? timeOfDay, int dayStartShift)
        => timeOfDay == null ? null : (int)AsShiftedStartTime(timeOfDay.Value, dayStartShift).TotalSeconds;

    public static DateTime StartDateTime(this DateOnly date, TimeSpan dayStartShift)
        => date.ToDateTime(TimeOnly.MinValue) + dayStartShift;

    public static DateTimeSeconds RealDayStartTime(this DateOnly date, TimeSpanHours dayStartShift)
        => new(date.StartDateTime(TimeSpan.FromHours(dayStartShift.Hours)));

    public static DateTimeSeconds RealDayEndTime(this DateOnly date, TimeSpanHours dayStartShift)
        => date.AddDays(1).RealDayStartTime(dayStartShift);
}
