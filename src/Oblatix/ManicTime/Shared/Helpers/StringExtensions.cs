/*
 * Splits text into lines at any of the three common line breaks.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// "\r\n" comes first so it counts as one break, not two.
    /// </summary>
    private static readonly string[] LineBreaks = { "\r\n", "\r", "\n" };

    public static string[] SplitIntoLines(this string text, StringSplitOptions options)
        => text.Split(LineBreaks, options);
}
