using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Authentication;

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes from the system's generator, in hex.
    /// </summary>
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
