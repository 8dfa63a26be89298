/*
 * Sorts a sequence by one or more keys while keeping equal elements in their source order. Each
 * key becomes a comparison in a list. CreateOrderedEnumerable builds a new instance over the same
 * source, with a copy of that list plus one more key, so chained ThenBy-style calls yield
 * comparisons tried in order. Enumeration pairs each element with its source index, sorts the
 * pairs, and breaks ties on the index. The Tuple struct carries those pairs.
 */
namespace LinqBridge
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    internal sealed class OrderedEnumerable<T, K> : IOrderedEnumerable<T>
    {
        private readonly IEnumerable<T> _source;
        /// <summary>
        /// Comparisons in priority order; a later one is consulted only when every earlier one
        /// returns zero.
        /// </summary>
        private readonly List<Comparison<T>> _comparisons;

        public OrderedEnumerable(IEnumerable<T> source, Func<T, K> keySelector, IComparer<K> comparer, bool descending)
            : this(source, null, keySelector, comparer, descending)
        {
        }

        /// <summary>
        /// A list passed in from a parent is copied before the key is appended, so the parent keeps
        /// its own keys.
        /// </summary>
        private OrderedEnumerable(IEnumerable<T> source, List<Comparison<T>> comparisons, Func<T, K> keySelector, IComparer<K> comparer, bool descending)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (keySelector == null) throw new ArgumentNullException("keySelector");

            _source = source;
            // A null comparer falls back to the default ordering of K.
            comparer = comparer ?? Comparer<K>.Default;

            comparisons = comparisons == null ? new List<Comparison<T>>(4) : new List<Comparison<T>>(comparisons);
            // Descending flips the sign of the key comparison, so a result of 1 becomes -1.
            comparisons.Add((x, y) =>
                (descending ? -1 : 1) * comparer.Compare(keySelector(x), keySelector(y)));

            _comparisons = comparisons;
        }

        public IOrderedEnumerable<T> CreateOrderedEnumerable<KK>(
            Func<T, KK> keySelector,
            IComparer<KK> comparer,
            bool descending)
        {
            return new OrderedEnumerable<T, KK>(_source, _comparisons, keySelector, comparer, descending);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The source is read into a fresh list on every call, so each enumeration re-sorts
            // whatever the source currently holds.
            var pairs = _source.Select((e, i) => new Tuple<T, int>(e, i)).ToList();
            pairs.Sort((x, y) =>
            {
                var comparisons = _comparisons;
                for (var i = 0; i < comparisons.Count; i++)
                {
                    var cmp = comparisons[i](x.First, y.First);
                    if (cmp != 0) return cmp;
                }
                // List.Sort is not stable, so the source index decides ties. For [b1, a, b2]
                // sorted by letter, b1 and b2 compare equal, and index 0 before 2 gives a, b1, b2.
                return x.Second.CompareTo(y.Second);
            });
            return pairs.Select(pv => pv.First).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A tuple used temporarily to carry a value and its integer position.
    /// </summary>

    [ Serializable ]
    internal struct Tuple<TFirst, TSecond> : IEquatable<Tuple<TFirst, TSecond>>
    {
        public TFirst First { get; private set; }
        public TSecond Second { get; private set; }

        /// <summary>
        /// Initializes a new tuple with a value and its original position.
        /// </summary>
        public Tuple(TFirst first, TSecond second) : this()
        {
            First = first;
            Second = second;
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj is Tuple<TFirst, TSecond> && base.Equals((Tuple<TFirst, TSecond>)obj);
        }

        public bool Equals(Tuple<TFirst, TSecond> other)
        {
            return EqualityComparer<TFirst>.Default.Equals(other.First, First)
                && EqualityComparer<TSecond>.Default.Equals(other.Second, Second);
        }

        public override int GetHashCode()
        {
            const int seed = 0x7a2f0b42;
            unchecked
            {
                int num = seed;
                num = -1521134295 * num + EqualityComparer<TFirst>.Default.GetHashCode(First);
                return -1521134295 * num + EqualityComparer<TSecond>.Default.GetHashCode(Second);
            }
        }

        public override string ToString()
        {
            // Literal braces are doubled in the format string, so (5, 2) prints as "{ First = 5,
            // Second = 2 }".
            return string.Format("{{ First = {0}, Second = {1} }}", First, Second);
        }
    }
}
