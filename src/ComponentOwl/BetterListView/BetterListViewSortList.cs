using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// How a sort request changes the sort list.
	/// </summary>
	[Flags]
	public enum BetterListViewSortOptions
	{
		/// <summary>The column becomes the only sorted column.</summary>
		None = 0,
		/// <summary>The column is added to the sorted columns (or keeps its place there with the new order).</summary>
		AddSortingColumn = 1,
		/// <summary>The column is taken out of the sorted columns.</summary>
		RemoveColumn = 2,
		/// <summary>The request comes from a click on the column header.</summary>
		ColumnClicked = 4,
		/// <summary>The order of a column already sorted is reversed, keeping the other sorted columns: the same request as AddSortingColumn.</summary>
		ToggleSortOrder = AddSortingColumn
	}

	/// <summary>
	/// Which sorted columns have their rows highlighted.
	/// </summary>
	public enum BetterListViewSortedColumnsRowsHighlight
	{
		/// <summary>No highlight.</summary>
		Hide = 0,
		/// <summary>The first sorted column is highlighted whenever the items are sorted.</summary>
		ShowAlways = 1,
		/// <summary>The first sorted column is highlighted only when the items are sorted by more than one column.</summary>
		ShowMultiColumnOnly = 2
	}

	/// <summary>
	/// One entry of a sort list: the column index and the order.
	/// </summary>
	[Serializable]
	public struct BetterListViewSortInfo : IEquatable<BetterListViewSortInfo>
	{
		private readonly int columnIndex;
		private readonly bool orderAscending;

		public BetterListViewSortInfo(int columnIndex, bool orderAscending)
		{
			this.columnIndex = columnIndex;
			this.orderAscending = orderAscending;
		}

		public int ColumnIndex
		{
			get { return this.columnIndex; }
		}

		public bool OrderAscending
		{
			get { return this.orderAscending; }
		}

		public bool Equals(BetterListViewSortInfo other)
		{
			return this.columnIndex == other.columnIndex && this.orderAscending == other.orderAscending;
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewSortInfo && Equals((BetterListViewSortInfo)obj);
		}

		public override int GetHashCode()
		{
			return (this.columnIndex << 1) | (this.orderAscending ? 1 : 0);
		}
	}

	/// <summary>
	/// The columns by which items are sorted, first column first; each column appears at most once.
	/// </summary>
	[Serializable]
	public class BetterListViewSortList : IEnumerable<BetterListViewSortInfo>, ICloneable
	{
		private readonly List<BetterListViewSortInfo> list = new List<BetterListViewSortInfo>();

		public BetterListViewSortList()
		{
		}

		public BetterListViewSortList(IEnumerable<BetterListViewSortInfo> sortInfos)
		{
			if (sortInfos == null)
				throw new ArgumentNullException("sortInfos");

			foreach (BetterListViewSortInfo sortInfo in sortInfos)
				Add(sortInfo.ColumnIndex, sortInfo.OrderAscending);
		}

		public int Count
		{
			get { return this.list.Count; }
		}

		public BetterListViewSortInfo this[int index]
		{
			get { return this.list[index]; }
		}

		/// <summary>
		/// Adds a column after the sorted columns; a column already there keeps its place and takes the new order.
		/// </summary>
		public void Add(int columnIndex, bool orderAscending)
		{
			if (columnIndex < 0)
				throw new ArgumentOutOfRangeException("columnIndex");

			int index = IndexOf(columnIndex);

			if (index == -1)
				this.list.Add(new BetterListViewSortInfo(columnIndex, orderAscending));
			else
				this.list[index] = new BetterListViewSortInfo(columnIndex, orderAscending);
		}

		/// <summary>
		/// Makes the column the only sorted column.
		/// </summary>
		public void Set(int columnIndex, bool orderAscending)
		{
			if (columnIndex < 0)
				throw new ArgumentOutOfRangeException("columnIndex");

			this.list.Clear();
			this.list.Add(new BetterListViewSortInfo(columnIndex, orderAscending));
		}

		public bool Remove(int columnIndex)
		{
			int index = IndexOf(columnIndex);

			if (index == -1)
				return false;

			this.list.RemoveAt(index);

			return true;
		}

		public void Clear()
		{
			this.list.Clear();
		}

		public bool Contains(int columnIndex)
		{
			return IndexOf(columnIndex) != -1;
		}

		public int IndexOf(int columnIndex)
		{
			for (int i = 0; i < this.list.Count; i++)
			{
				if (this.list[i].ColumnIndex == columnIndex)
					return i;
			}

			return -1;
		}

		/// <summary>
		/// The order of the column: Ascending or Descending when it is sorted, otherwise None.
		/// </summary>
		public BetterListViewSortOrder GetSortOrder(int columnIndex)
		{
			int index = IndexOf(columnIndex);

			if (index == -1)
				return BetterListViewSortOrder.None;

			return this.list[index].OrderAscending ? BetterListViewSortOrder.Ascending : BetterListViewSortOrder.Descending;
		}

		/// <summary>
		/// Brings the list in line with the columns: entries of columns that no longer exist are dropped.
		/// </summary>
		public void ForceUpdate(BetterListViewColumnHeaderCollection columns)
		{
			int count = columns != null ? columns.Count : 0;

			this.list.RemoveAll(sortInfo => sortInfo.ColumnIndex >= count);
		}

		public object Clone()
		{
			return new BetterListViewSortList(this.list);
		}

		public IEnumerator<BetterListViewSortInfo> GetEnumerator()
		{
			return this.list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// Orders items by a sort list: by the sort key of the first sorted column, then of the next one, and so on.
	/// </summary>
	public class BetterListViewItemComparer : IComparer<BetterListViewItem>
	{
		private BetterListViewSortList sortList = new BetterListViewSortList();
		private BetterListViewSortKey[] sortKeys = new BetterListViewSortKey[0];

		/// <summary>
		/// Takes the sort list and the columns to sort by. Every column sorts by its text here, whatever its style: the
		/// style only decides what a header click does, and code may sort by any column (also with HeaderStyle None).
		/// </summary>
		public void SetSortList(BetterListViewSortList sortList, BetterListViewColumnHeaderCollection columns, bool forceUpdate)
		{
			if (sortList == null)
				throw new ArgumentNullException("sortList");

			this.sortList = (BetterListViewSortList)sortList.Clone();

			this.sortKeys = new BetterListViewSortKey[this.sortList.Count];

			for (int i = 0; i < this.sortList.Count; i++)
			{
				int columnIndex = this.sortList[i].ColumnIndex;

				this.sortKeys[i] = columns != null && columnIndex < columns.Count
					? BetterListViewSortKey.Text
					: BetterListViewSortKey.Undefined;
			}
		}

		public virtual int Compare(BetterListViewItem itemA, BetterListViewItem itemB)
		{
			int? order = ItemComparers.CompareNulls(itemA, itemB);

			if (order.HasValue)
				return order.Value;

			for (int i = 0; i < this.sortList.Count; i++)
			{
				BetterListViewSortInfo sortInfo = this.sortList[i];

				int result = CompareSubItems(GetSubItem(itemA, sortInfo.ColumnIndex), GetSubItem(itemB, sortInfo.ColumnIndex), this.sortKeys[i]);

				if (result != 0)
					return sortInfo.OrderAscending ? result : -result;
			}

			return 0;
		}

		/// <summary>
		/// Compares two sub-items of a column by the column's sort key (a column whose key is Undefined does not sort);
		/// a missing sub-item comes first.
		/// </summary>
		protected virtual int CompareSubItems(BetterListViewSubItem subItemA, BetterListViewSubItem subItemB, BetterListViewSortKey sortKey)
		{
			if (sortKey == BetterListViewSortKey.Undefined)
				return 0;

			return ItemComparers.CompareNulls(subItemA, subItemB) ?? string.Compare(subItemA.Text, subItemB.Text, StringComparison.CurrentCulture);
		}

		private static BetterListViewSubItem GetSubItem(BetterListViewItem item, int columnIndex)
		{
			return columnIndex < item.SubItems.Count ? item.SubItems[columnIndex] : null;
		}
	}

	/// <summary>
	/// Comparers of items that do not depend on sorting.
	/// </summary>
	internal static class ItemComparers
	{
		/// <summary>
		/// Orders items as they stand in the tree: a parent before its children, siblings by index.
		/// </summary>
		public static readonly IComparer<BetterListViewItem> Default = new TreeOrderComparer();

		/// <summary>
		/// Orders the same object (or two nulls) as equal and null first; null when two objects must be compared.
		/// </summary>
		internal static int? CompareNulls(object a, object b)
		{
			if (ReferenceEquals(a, b))
				return 0;

			if (a == null)
				return -1;

			if (b == null)
				return 1;

			return null;
		}

		private sealed class TreeOrderComparer : IComparer<BetterListViewItem>
		{
			public int Compare(BetterListViewItem itemA, BetterListViewItem itemB)
			{
				int? order = CompareNulls(itemA, itemB);

				if (order.HasValue)
					return order.Value;

				List<int> pathA = GetPath(itemA);
				List<int> pathB = GetPath(itemB);

				int count = Math.Min(pathA.Count, pathB.Count);

				for (int i = 0; i < count; i++)
				{
					if (pathA[i] != pathB[i])
						return pathA[i].CompareTo(pathB[i]);
				}

				return pathA.Count.CompareTo(pathB.Count);
			}

			// Indices from the top-level item down to the item.
			private static List<int> GetPath(BetterListViewItem item)
			{
				var path = new List<int>();

				for (BetterListViewItem current = item; current != null; current = current.ParentItem)
					path.Insert(0, current.Index);

				return path;
			}
		}
	}

	/// <summary>
	/// Orders groups by their index in the control; the default group (which is in no collection) comes first.
	/// </summary>
	internal sealed class GroupComparer<TGroup> : IComparer<TGroup>
		where TGroup : BetterListViewGroup
	{
		public static readonly GroupComparer<TGroup> Default = new GroupComparer<TGroup>();

		public int Compare(TGroup groupA, TGroup groupB)
		{
			int? order = ItemComparers.CompareNulls(groupA, groupB);

			if (order.HasValue)
				return order.Value;

			int result = groupA.Index.CompareTo(groupB.Index);

			// Distinct groups outside any collection must not count as equal in a sorted set.
			return result != 0 ? result : RuntimeHelpers.GetHashCode(groupA).CompareTo(RuntimeHelpers.GetHashCode(groupB));
		}
	}

	/// <summary>
	/// Items dragged out of a control, with the id of the control they come from.
	/// </summary>
	[Serializable]
	public class BetterListViewItemDragData
	{
		private readonly BetterListViewItemCollection items;
		private readonly string dragSourceID;

		public BetterListViewItemDragData(BetterListViewItemCollection items, string dragSourceID)
		{
			if (items == null)
				throw new ArgumentNullException("items");

			this.items = items;
			this.dragSourceID = dragSourceID ?? string.Empty;
		}

		public BetterListViewItemCollection Items
		{
			get { return this.items; }
		}

		/// <summary>
		/// Identifies the control the items come from.
		/// </summary>
		public string DragSourceID
		{
			get { return this.dragSourceID; }
		}
	}
}
