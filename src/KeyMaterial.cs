/*
 * Loads two strings from StringTable and hands them to TripleDesCipher as its key and IV, one byte
 * per character (low 8 bits).
 */
using System.Linq;

internal static class KeyMaterial
{
    internal static void SetKey()
    {
        var key = StringTable.GetString(15907);
        TripleDesCipher.SetKeyProvider(key.Select(c => (byte)c).ToArray());
    }

    internal static void SetIv()
    {
        var iv = StringTable.GetString(15898);
        TripleDesCipher.SetIvProvider(iv.Select(c => (byte)c).ToArray());
    }
}
