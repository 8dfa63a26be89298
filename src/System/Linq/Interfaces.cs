/*
 * Declares query interfaces for a keyed group of elements, a lookup from keys to element
 * sequences, and a sequence that accepts further sort keys.
 */
using System.Collections;
using System.Collections.Generic;

namespace System.Linq {
	public interface IGrouping<TKey, TElement> : IEnumerable<TElement>, IEnumerable {
		TKey Key { get; }		
	}

	public interface ILookup<TKey, TElement> : IEnumerable<IGrouping<TKey, TElement>>, IEnumerable {
		bool Contains(TKey key);
		int Count { get; }
		IEnumerable<TElement> this[TKey key] { get; }
	}

	public interface IOrderedEnumerable<TElement> : IEnumerable<TElement>, IEnumerable {
		/// <summary>
		/// Returns a new ordered sequence that uses the given key selector, comparer and direction.
		/// </summary>
		IOrderedEnumerable<TElement> CreateOrderedEnumerable<TKey>(Func<TElement, TKey> keySelector, IComparer<TKey> comparer, bool descending);
	}
}
