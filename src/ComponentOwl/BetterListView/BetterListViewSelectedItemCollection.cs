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
		private readonly BetterListView listView;
		private List<T> cache;

		internal BetterListViewLiveCollection(BetterListView listView)
		{
			if (listView == null)
				throw new ArgumentNullException("listView");

			this.listView = listView;
		}

		public int Count
		{
			get { return List.Count; }
		}

		public T this[int index]
		{
			get { return List[index]; }
		}

		public bool Contains(T value)
		{
			return List.Contains(value);
		}

		public int IndexOf(T value)
		{
			return List.IndexOf(value);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			List.CopyTo(array, arrayIndex);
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

		internal BetterListView ListView
		{
			get { return this.listView; }
		}

		/// <summary>
		/// Computes the list from the control.
		/// </summary>
		internal abstract List<T> Build();

		private List<T> List
		{
			get { return this.cache ?? (this.cache = Build()); }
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
			var indices = new List<int>(items.Count);

			foreach (BetterListViewItem item in items)
				indices.Add(item.Index);

			return indices;
		}
	}

	/// <summary>
	/// The selected items of the control, in the order they stand in the control.
	/// </summary>
	public sealed class BetterListViewSelectedItemCollection : BetterListViewLiveCollection<BetterListViewItem>
	{
		internal BetterListViewSelectedItemCollection(BetterListView listView)
			: base(listView)
		{
		}

		internal override List<BetterListViewItem> Build()
		{
			return GetSelectedItems(ListView);
		}
	}

	/// <summary>
	/// Indices of the selected items (each in its own collection), in the order of SelectedItems.
	/// </summary>
	public sealed class BetterListViewSelectedIndexCollection : BetterListViewLiveCollection<int>
	{
		internal BetterListViewSelectedIndexCollection(BetterListView listView)
			: base(listView)
		{
		}

		internal override List<int> Build()
		{
			return GetIndices(GetSelectedItems(ListView));
		}
	}

	/// <summary>
	/// The checked items of the control, in the order they stand in the control.
	/// </summary>
	public sealed class BetterListViewCheckedItemCollection : BetterListViewLiveCollection<BetterListViewItem>
	{
		internal BetterListViewCheckedItemCollection(BetterListView listView)
			: base(listView)
		{
		}

		internal override List<BetterListViewItem> Build()
		{
			return GetCheckedItems(ListView);
		}
	}

	/// <summary>
	/// Indices of the checked items (each in its own collection), in the order of CheckedItems.
	/// </summary>
	public sealed class BetterListViewCheckedIndexCollection : BetterListViewLiveCollection<int>
	{
		internal BetterListViewCheckedIndexCollection(BetterListView listView)
			: base(listView)
		{
		}

		internal override List<int> Build()
		{
			return GetIndices(GetCheckedItems(ListView));
		}
	}
}
