/*
 * Maps each key to one grouping of elements under a chosen key comparer and exposes the groupings
 * through ILookup. Groupings are added whole and never merged.
 */
namespace System.Linq
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    #region ILookup implementation

    internal sealed class Lookup<TKey, TElement> : ILookup<TKey, TElement>
    {
        private readonly Dictionary<TKey, IGrouping<TKey, TElement>> _map;

        internal Lookup(IEqualityComparer<TKey> comparer)
        {
            // A null comparer gives the key type's default equality.
            _map = new Dictionary<TKey, IGrouping<TKey, TElement>>(comparer);
        }

        internal void Add(IGrouping<TKey, TElement> item)
        {
            // Dictionary.Add throws on a key already present, so each grouping's key must be
            // unique under the comparer.
            _map.Add(item.Key, item);
        }

        internal IEnumerable<TElement> Find(TKey key)
        {
            IGrouping<TKey, TElement> items;
            // Unlike the indexer, a missing key yields null here rather than an empty sequence.
            return _map.TryGetValue(key, out items) ? items : null;
        }

        public int Count { get { return _map.Count; } }

        public IEnumerable<TElement> this[TKey key]
        {
            get { return Contains(key) ? _map[key] : Enumerable.Empty<TElement>(); }
        }

        public bool Contains(TKey key)
        {
            return _map.ContainsKey(key);
        }

        public IEnumerable<TResult> ApplyResultSelector<TResult>(Func<TKey, IEnumerable<TElement>, TResult> resultSelector)
        {
            if (resultSelector == null) throw new ArgumentNullException("resultSelector");
            // Results come lazily, one per grouping, in the dictionary's enumeration order.
            foreach (var kvp in _map)
                yield return resultSelector(kvp.Key, kvp.Value);
        }

        public IEnumerator<IGrouping<TKey, TElement>> GetEnumerator()
        {
            return _map.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    #endregion
}
