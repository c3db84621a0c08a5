/*
 * Builds a new list holding each item's Copy, cast back to the element type.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenteTro
{
    public static class StatisticsItemExtensions
    {
        internal static IList<T> Copy<T>(this IList<T> list) where T : IStatisticsItem
        {
            return list.Select(item => (T)item.Copy()).ToList();
        }
    }
}
