using System;
using System.Collections;
using System.Collections.Generic;

namespace ComponentOwl.BetterListView.Collections
{
	/// <summary>
	/// Unordered set of unique values (the framework's HashSet with a content comparison).
	/// </summary>
	public class Set<T> : HashSet<T>
	{
		public Set()
		{
		}

		public Set(IEnumerable<T> collection)
			: base(collection)
		{
		}

		/// <summary>
		/// True when both sets hold the same values, whatever their order.
		/// </summary>
		public bool EqualsContent(IEnumerable<T> other)
		{
			return other != null && SetEquals(other);
		}

		/// <summary>
		/// Lists the values, one a line when multiline is set, otherwise separated by commas.
		/// </summary>
		internal static string Join(IEnumerable<T> values, bool multiline)
		{
			return string.Join(multiline ? Environment.NewLine : ", ", values);
		}
	}

	/// <summary>
	/// Set of unique values kept in the order of a comparer.
	/// </summary>
	public class SortedSet<T> : System.Collections.Generic.SortedSet<T>
	{
		public SortedSet(IComparer<T> comparer)
			: base(comparer)
		{
		}
	}

	/// <summary>
	/// Read-only wrapper of a dictionary.
	/// </summary>
	public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
	{
		public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
			: base(dictionary)
		{
		}
	}

	/// <summary>
	/// Set of unique values that cannot be changed once made.
	/// </summary>
	public class ReadOnlySet<T> : IReadOnlyCollection<T>
	{
		private readonly HashSet<T> set;

		public ReadOnlySet()
		{
			this.set = new HashSet<T>();
		}

		public ReadOnlySet(IEnumerable<T> collection)
		{
			this.set = new HashSet<T>(collection);
		}

		public int Count
		{
			get { return this.set.Count; }
		}

		public bool Contains(T item)
		{
			return this.set.Contains(item);
		}

		/// <summary>
		/// True when both sets hold the same values, whatever their order.
		/// </summary>
		public bool EqualsContent(IEnumerable<T> other)
		{
			return other != null && this.set.SetEquals(other);
		}

		/// <summary>
		/// Lists the values, one a line when multiline is set, otherwise separated by commas.
		/// </summary>
		public string ToString(bool multiline)
		{
			return Set<T>.Join(this, multiline);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return this.set.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
