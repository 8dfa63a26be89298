/*
 * Each public operator checks its arguments and then returns a private iterator method's sequence,
 * because an iterator body, its checks included, runs only at the first MoveNext. Select without
 * an index forwards to the indexed Select, ToArray copies through ToList, and OrderBy hands all
 * its work to OrderedEnumerable.
 */
namespace System.Linq
{
    using System;
    using System.Collections.Generic;
    using LinqBridge;

    /// <summary>
    /// The LINQ to Objects operators that this library calls, for .NET Framework 2.0. Arguments
    /// are checked when an operator is called; the sequences are deferred as in LINQ.
    /// </summary>
    public static class Enumerable
    {
        public static IEnumerable<TResult> Empty<TResult>()
        {
            // A new zero-length array on each call; enumerating it yields nothing.
            return new TResult[0];
        }

        public static IEnumerable<TResult> Select<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            if (selector == null) throw new ArgumentNullException("selector");
            // A null source is still rejected at call time by the indexed overload, which is not
            // itself an iterator, so the error names "source".
            return source.Select((item, i) => selector(item));
        }

        public static IEnumerable<TResult> Select<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, int, TResult> selector)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (selector == null) throw new ArgumentNullException("selector");
            return SelectYield(source, selector);
        }

        private static IEnumerable<TResult> SelectYield<TSource, TResult>(IEnumerable<TSource> source, Func<TSource, int, TResult> selector)
        {
            // Counts items from 0 as they are read: for {a, b} the selector sees (a, 0) and then
            // (b, 1).
            var i = 0;
            foreach (var item in source)
                yield return selector(item, i++);
        }

        public static IEnumerable<TResult> SelectMany<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, IEnumerable<TResult>> selector)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (selector == null) throw new ArgumentNullException("selector");
            return SelectManyYield(source, selector);
        }

        private static IEnumerable<TResult> SelectManyYield<TSource, TResult>(IEnumerable<TSource> source, Func<TSource, IEnumerable<TResult>> selector)
        {
            // Each selector result is enumerated in full before the next source item is read, so
            // {{1}, {2, 3}} flattens to 1, 2, 3.
            foreach (var item in source)
                foreach (var result in selector(item))
                    yield return result;
        }

        public static IEnumerable<TSource> Reverse<TSource>(this IEnumerable<TSource> source)
        {
            if (source == null) throw new ArgumentNullException("source");
            return ReverseYield(source);
        }

        private static IEnumerable<TSource> ReverseYield<TSource>(IEnumerable<TSource> source)
        {
            // The whole source is read at the first MoveNext, then given back from its end.
            var list = new List<TSource>(source);
            // For {1, 2, 3} this yields 3, 2, 1; since the list is a copy, changes made to the
            // source after the first MoveNext are not seen.
            for (var i = list.Count - 1; i >= 0; i--)
                yield return list[i];
        }

        /// <summary>
        /// Sorts stably by the key; OrderedEnumerable checks the arguments.
        /// </summary>
        public static IOrderedEnumerable<TSource> OrderBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return new OrderedEnumerable<TSource, TKey>(source, keySelector, null, false);
        }

        public static List<TSource> ToList<TSource>(this IEnumerable<TSource> source)
        {
            if (source == null) throw new ArgumentNullException("source");
            // Unlike the operators above, this reads the whole source at once, so a failing source
            // throws here rather than later.
            return new List<TSource>(source);
        }

        public static TSource[] ToArray<TSource>(this IEnumerable<TSource> source)
        {
            // The source is copied twice, first into the list and then into the array; a null
            // source is reported by ToList.
            return source.ToList().ToArray();
        }
    }
}
