/*
 * Hashes text with SHA-256 and renders the 32-byte digest as base 32, five bits to a character.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// SHA-256 of the UTF-8 text, written in RFC 4648 base 32 without padding.
    /// </summary>
    public static string GetHashAsBase32String(string text)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        var result = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            // Only the lowest bits are read, through the mask with 31, and at most 12 unread bits
            // are held, so high bits may shift out.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                result.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        // The 256 bits give 51 full characters plus 1 bit, padded with four zero bits into the
        // 52nd.
        if (bits > 0)
        {
            result.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }

        return result.ToString();
    }
}
