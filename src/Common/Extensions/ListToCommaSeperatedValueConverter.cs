/*
 * Joins the ToString values of a sequence with a comma and space, so [1, 2, 3] gives "1, 2, 3". A
 * null or empty sequence gives null, not an empty string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bratalor.Central.Store.Domain.Common.Extensions
{
    internal static class ListToCommaSeperatedValueConverter
    {
        public static string ConvertToCommaSeperatedValues<T>(this IEnumerable<T> list)
        {
            if (list == null || !list.Any())
            {
                return null;
            }

            return string.Join(", ", list.Select(i => i.ToString()));
        }
    }
}
