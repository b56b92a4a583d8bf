using System.Text;

static class TextHelper
{
    /// <summary>
    /// The account's UTF-8 bytes as upper-case hexadecimal digits.
    /// </summary>
    public static string Encode(string text) => Convert.ToHexString(Encoding.UTF8.GetBytes(text ?? string.Empty));
}
