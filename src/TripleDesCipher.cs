/*
 * Encrypts and decrypts strings with TripleDES, using a key and IV that must first be registered
 * through the two setters; the algorithm's default mode and padding apply. Encrypt turns UTF-8
 * text into Base64 ciphertext and Decrypt reverses it, each creating a fresh TripleDES instance
 * per call.
 */
using System;
using System.Security.Cryptography;

internal static class TripleDesCipher
{
    private static Func<byte[]> _getKeyFunc;
    private static Func<byte[]> _getIvFunc;

    internal static void SetKeyProvider(byte[] key)
    {
        // The lambda captures the array reference itself, so later changes to that array change
        // the key in use.
        _getKeyFunc = () => key;
    }

    internal static void SetIvProvider(byte[] iv)
    {
        _getIvFunc = () => iv;
    }

    internal static string Encrypt(string s)
    {
        EnsureInitialized();

        using (var tripleDes = TripleDES.Create())
        {
            using (ICryptoTransform cryptoTransform = tripleDes.CreateEncryptor(_getKeyFunc(), _getIvFunc()))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(s);
                var cipherTextArray = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
                return Convert.ToBase64String(cipherTextArray);
            }
        }
    }

    internal static string Decrypt(string s)
    {
        EnsureInitialized();

        using (var tripleDes = TripleDES.Create())
        {
            using (ICryptoTransform cryptoTransform = tripleDes.CreateDecryptor(_getKeyFunc(), _getIvFunc()))
            {
                // Input that is not valid Base64 throws FormatException, and a wrong key or
                // corrupted data usually throws CryptographicException from TransformFinalBlock.
                var inputArray = Convert.FromBase64String(s);
                var resultArray = cryptoTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                return System.Text.Encoding.UTF8.GetString(resultArray);
            }
        }
    }

    private static void EnsureInitialized()
    {
        // Both providers must be set; a key or IV of the wrong length is rejected only later, by
        // CreateEncryptor or CreateDecryptor.
        if (_getKeyFunc == null || _getIvFunc == null)
        {
            throw new InvalidOperationException("SetKeyProvider and SetIvProvider must be called prior.");
        }
    }
}
