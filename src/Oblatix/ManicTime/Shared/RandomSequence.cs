using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A point in a sequence of changes, written as its number.
/// </summary>
public record RandomSequence(long Value)
{
    public string Format() => Value.ToString(CultureInfo.InvariantCulture);
}
