using System.Globalization;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A version stamp: every change of a document draws a new random value, so two writers holding
/// the same stamp can tell that one of them is stale.
/// </summary>
public class RandomSequence
{
    private readonly long _value;

    private RandomSequence(long value)
    {
        _value = value;
    }

    /// <summary>
    /// Null text parses to null.
    /// </summary>
    public static RandomSequence? Parse(string? text)
        => text == null ? null : new RandomSequence(long.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    public string Format() => _value.ToString("x16", CultureInfo.InvariantCulture);

    internal static RandomSequence Draw(long? previous)
    {
        long value;
        do
        {
            value = BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8));
        }
        while (value == previous);

        return new RandomSequence(value);
    }

    internal long Value => _value;
}

public static class RandomSequenceExtensions
{
    /// <summary>
    /// The stamp after this one; a null stamp (nothing stored yet) has a first one.
    /// </summary>
    public static RandomSequence Next(this RandomSequence? sequence) => RandomSequence.Draw(sequence?.Value);
}
