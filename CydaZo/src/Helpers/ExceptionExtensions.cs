/*
 * Walks an exception and its chain of inner exceptions as a lazy sequence.
 */
using System;
using System.Collections.Generic;

namespace CydaZo.Helpers
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Yields the outer exception first, then each InnerException in turn; a null argument
        /// gives an empty sequence.
        /// </summary>
        public static IEnumerable<Exception> Flatten(this Exception ex)
        {
            if (ex == null)
            {
                yield break;
            }

            do
            {
                yield return ex;
                ex = ex.InnerException;
            } while (ex != null);

        }
    }
}
