using System.Globalization;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class DateStringExtensions
{
    /// <summary>
    /// Reads a date such as "2024-05-31".
    /// </summary>
    public static Date ToDate(this string value) => new(DateOnly.Parse(value, CultureInfo.InvariantCulture));
}
