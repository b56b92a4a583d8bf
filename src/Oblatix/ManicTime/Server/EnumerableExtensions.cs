/*
 * Adds a null-safe emptiness check for lists: a null list and a list with zero items both report
 * true.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IList<T> collection)
        {
            return collection == null || collection.Count == 0;
        }
    }
}
