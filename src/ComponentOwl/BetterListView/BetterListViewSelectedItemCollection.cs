using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Read-only view of a list that the control computes on demand; Reset drops it, and it is computed again on the
	/// next read.
	/// </summary>
	public abstract class BetterListViewLiveCollection<T> : IReadOnlyList<T>
	{
		private readonly Func<List<T>> build;
		private List<T> cache;

		/// <param name="build">Computes the list from the control.</param>
		internal BetterListViewLiveCollection(Func<List<T>> build)
		{
			this.build = build;
		}

		public int Count
		{
			get { return List.Count; }
		}

		public T this[int index]
		{
			get { return List[index]; }
		}

		public IEnumerator<T> GetEnumerator()
		{
			return List.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Drops the computed list, after the control's content has changed.
		/// </summary>
		internal void Reset()
		{
			this.cache = null;
		}

		private List<T> List
		{
			get { return this.cache ?? (this.cache = this.build()); }
		}

		/// <summary>
		/// The selected items of the control in tree order.
		/// </summary>
		internal static List<BetterListViewItem> GetSelectedItems(BetterListView listView)
		{
			var items = new List<BetterListViewItem>(listView.SelectedItemKeys);

			items.Sort(ItemComparers.Default);

			return items;
		}

		/// <summary>
		/// The checked items of the control in tree order.
		/// </summary>
		internal static List<BetterListViewItem> GetCheckedItems(BetterListView listView)
		{
			var items = new List<BetterListViewItem>();

			foreach (BetterListViewItem item in listView)
			{
				if (item.CheckState == CheckState.Checked)
					items.Add(item);
			}

			return items;
		}

		internal static List<int> GetIndices(List<BetterListViewItem> items)
		{
			return items.ConvertAll(item => item.Index);
		}
	}

	/// <summary>
	/// The selected items of the control, in the order they stand in the control.
	/// </summary>
	public sealed class BetterListViewSelectedItemCollection : BetterListViewLiveCollection<BetterListViewItem>
	{
		internal BetterListViewSelectedItemCollection(BetterListView listView)
			: base(() => GetSelectedItems(listView))
		{
		}
	}

	/// <summary>
	/// Indices of the selected items (each in its own collection), in the order of SelectedItems.
	/// </summary>
	public sealed class BetterListViewSelectedIndexCollection : BetterListViewLiveCollection<int>
	{
		internal BetterListViewSelectedIndexCollection(BetterListView listView)
			: base(() => GetIndices(GetSelectedItems(listView)))
		{
		}
	}

	/// <summary>
	/// The checked items of the control, in the order they stand in the control.
	/// </summary>
	public sealed class BetterListViewCheckedItemCollection : BetterListViewLiveCollection<BetterListViewItem>
	{
		internal BetterListViewCheckedItemCollection(BetterListView listView)
			: base(() => GetCheckedItems(listView))
		{
		}
	}

	/// <summary>
	/// Indices of the checked items (each in its own collection), in the order of CheckedItems.
	/// </summary>
	public sealed class BetterListViewCheckedIndexCollection : BetterListViewLiveCollection<int>
	{
		internal BetterListViewCheckedIndexCollection(BetterListView listView)
			: base(() => GetIndices(GetCheckedItems(listView)))
		{
		}
	}
}
