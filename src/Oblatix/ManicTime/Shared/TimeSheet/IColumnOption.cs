namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>
/// A column of the time sheet.
/// </summary>
public interface IColumnOption
{
}
