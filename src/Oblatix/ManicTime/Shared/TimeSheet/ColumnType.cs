namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>
/// The kind of a time sheet column.
/// </summary>
public enum ColumnType
{
}
