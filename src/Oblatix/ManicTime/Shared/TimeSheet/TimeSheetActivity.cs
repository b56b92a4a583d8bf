namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>
/// An activity as a row of the time sheet.
/// </summary>
public class TimeSheetActivity
{
}
