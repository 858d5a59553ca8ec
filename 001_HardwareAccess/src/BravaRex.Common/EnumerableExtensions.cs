/*
 * Adds Contains overloads. The predicate form forwards to Any, and the uint and decimal forms
 * forward to Enumerable.Contains's equality test, so each is a linear scan.
 */
namespace BravaRex.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class EnumerableExtensions
    {
        /// <summary>
        /// True if any element satisfies the predicate.
        /// </summary>
        public static bool Contains<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source.Any(predicate);
        }

        public static bool Contains(this IEnumerable<decimal> source, decimal item)
        {
            return Enumerable.Contains(source, item);
        }

        public static bool Contains(this IEnumerable<uint> source, uint item)
        {
            return Enumerable.Contains(source, item);
        }
    }
}
