/*
 * Async counterparts of Select and Any that await each element's task in turn, never running
 * transforms or predicates concurrently.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CydaZo.Helpers
{
    internal static class EnumerableAsyncExtensions
    {
        /// <summary>
        /// Results keep the source order; an exception from a transform stops the loop and
        /// propagates to the caller.
        /// </summary>
        public static async Task<IReadOnlyList<TOut>> SelectAsync<TIn, TOut>(this IEnumerable<TIn> elements, Func<TIn, Task<TOut>> transform)
        {
            var results = new List<TOut>();

            foreach (var element in elements)
            {
                var transformed = await transform(element);
                results.Add(transformed);
            }

            return results;
        }

        /// <summary>
        /// Stops at the first true predicate, so later elements are never evaluated; empty input
        /// gives false.
        /// </summary>
        public static async Task<bool> AnyAsync<TIn>(this IEnumerable<TIn> elements, Func<TIn, Task<bool>> predicate)
        {
            foreach (var element in elements)
            {
                if (await predicate(element))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
