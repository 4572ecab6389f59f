/*
 * LINQ-style extension methods: a bitwise OR over 64-bit values, Except and Distinct that take a
 * lambda equality function, an index search by predicate, and an eager ForEach.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaFen
{
    public static class IEnumExt
    {
        /// <summary>
        /// An empty sequence gives 0.
        /// </summary>
        public static UInt64 Or(this IEnumerable<UInt64> source)
        {
            UInt64 result = 0;
            foreach (var o in source)
                result |= o;
            return result;
        }

        /// <summary>
        /// The lambda is wrapped in a LambdaComparer so the standard LINQ operators can use it.
        /// </summary>
        public static IEnumerable<TSource> Except<TSource>(this IEnumerable<TSource> first, IEnumerable<TSource> second, Func<TSource, TSource, bool> comparer)
        {
            return first.Except(second, new LambdaComparer<TSource> (comparer));
        }

        public static IEnumerable<TSource> Distinct<TSource>(this IEnumerable<TSource> first, Func<TSource, TSource, bool> comparer)
        {
            return first.Distinct(new LambdaComparer<TSource>(comparer));
        }

        /// <summary>
        /// Returns the zero-based position of the first match, or −1. Enumeration stops at the
        /// first match.
        /// </summary>
        public static int FindIndex<TSource>(this IEnumerable<TSource> list, Predicate<TSource> pred)
        {
            int i = 0;
            foreach (var c in list)
            {
                if (pred(c))
                    return i;
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Runs at once over the whole sequence, unlike lazy LINQ operators.
        /// </summary>
        public static void Do<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var it in source)
                action(it);
        }
    }
}
