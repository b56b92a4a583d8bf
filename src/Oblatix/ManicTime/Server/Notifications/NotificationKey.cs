/*
 * Builds a key of the form userId/hash, upper-casing the key before hashing so case is ignored; a
 * null userId gives "/hash".
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Notifications;

public static class NotificationKey
{
    public static string Format(int? userId, string notificationKey)
    {
        string hashedKey = HashHelper.GetHashAsBase32String(notificationKey.ToUpperInvariant());
        return $"{userId}/{hashedKey}";
    }
}
