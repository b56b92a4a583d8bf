namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// What a report's groups are; User groups have the user id as group id.
/// </summary>
public enum GroupByUnit
{
    User = 2
}
